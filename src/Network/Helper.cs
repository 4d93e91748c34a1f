/*
 * Packs values into a Lidgren outgoing message in array order, using the Write overload for each
 * value's runtime type. The message carries no type tags, so the receiver must read the same types
 * in the same order. For example, ("hi", 5) writes a string and then a 32-bit int, read back with
 * ReadString then ReadInt32.
 */
using System;
using Lidgren.Network;

namespace ZALDENEX.Libiray.Network
{
    public class Helper
    {
        public static NetOutgoingMessage CreateMessage(NetPeer peer, object[] listObjects)
        {
            NetOutgoingMessage msg = peer.CreateMessage();

            for (int i = 0; i < listObjects.Length; i++)
            {
                // Dispatch is by the short type name, so only the exact types below are accepted.
                // A null element throws at GetType, and any other type throws
                // NotSupportedException, both before anything is sent.
                switch (listObjects[i].GetType().Name)
                {
                    case "String":
                        msg.Write((string) listObjects[i]);
                        break;
                    case "Int32":
                        msg.Write((int) listObjects[i]);
                        break;
                    case "Int16":
                        msg.Write((Int16) listObjects[i]);
                        break;
                    case "Int64":
                        msg.Write((Int64) listObjects[i]);
                        break;
                    case "Byte":
                        msg.Write((byte) listObjects[i]);
                        break;
                    case "Byte[]":
                        msg.Write((byte[]) listObjects[i]);
                        break;
                    case "Boolean":
                        msg.Write((bool) listObjects[i]);
                        break;
                    case "Double":
                        msg.Write((double) listObjects[i]);
                        break;
                    case "Single":
                        msg.Write((float) listObjects[i]);
                        break;
                    default:
                        throw new NotSupportedException("A packet can't hold a value of type " + listObjects[i].GetType().Name);
                }
            }
            return msg;
        }
    }
}
