/*
 * Holds one server's address, port, SSL flag and Basic credentials.
 */
namespace IoTLoad
{
    public class ServerProfile
    {
        public string address;
        public string port;
        public bool ssl;
        // Base64 of "user:password"
        public string authorization;
    }
}
