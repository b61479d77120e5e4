// Stand-in for the device-management server's client API (SS_ApiEx); the server is not rebuilt.
// DoAction prints what it is handed to standard output instead of sending it, and Connect fails
// when the environment variable SS_API_UNREACHABLE is set.
using System;
using System.Text;

namespace Intermec.DeviceManagement.SmartSystem
{
    public class SS_ApiEx
    {
        public SS_ApiEx(string name)
        {
        }

        public uint ActionTimeout { get; set; }

        public void Init(byte[] publicKey)
        {
        }

        public uint Connect(int timeout)
        {
            return Environment.GetEnvironmentVariable("SS_API_UNREACHABLE") == null ? 0u : 1u;
        }

        public void Disconnect()
        {
        }

        public uint DoAction(string core, string action, string message, StringBuilder reply, string client)
        {
            Console.WriteLine("DoAction core=" + core + " action=" + action + " client=" + client);
            Console.WriteLine(message);
            return 0;
        }
    }
}
