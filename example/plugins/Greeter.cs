/// <summary>
/// A plugin whose static Hello hook returns a greeting such as "Hello, example!".
/// </summary>
public class Greeter
{
    public static string Hello(string name)
    {
        return "Hello, " + name + "!";
    }
}
