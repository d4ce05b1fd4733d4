using System.Threading;

namespace MailManager.Service
{
    /// <summary>
    /// Starts the mail queue service: the Server's timer sends what is queued.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            Server server = new Server();
            server.Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
