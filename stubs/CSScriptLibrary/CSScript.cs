// Stand-in for the CS-Script library, not the library itself: only CSScript.LoadCode, which
// compiles C# code in memory with Microsoft.CodeAnalysis.CSharp against the framework and the
// assemblies already loaded, and loads the result.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CSScriptLibrary
{
    public static class CSScript
    {
        public static Assembly LoadCode(string scriptText)
        {
            var framework = ((string) AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(System.IO.Path.PathSeparator);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(o => !o.IsDynamic && o.Location != "").Select(o => o.Location);
            var references = framework.Concat(loaded).Distinct().Select(o => MetadataReference.CreateFromFile(o));

            var compilation = CSharpCompilation.Create("Script" + Guid.NewGuid().ToString("N"), new[] { CSharpSyntaxTree.ParseText(scriptText) },
                references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            using (var stream = new MemoryStream())
            {
                var result = compilation.Emit(stream);
                if (!result.Success)
                    throw new Exception(string.Join(Environment.NewLine, result.Diagnostics.Where(o => o.Severity == DiagnosticSeverity.Error)));

                return Assembly.Load(stream.ToArray());
            }
        }
    }
}
