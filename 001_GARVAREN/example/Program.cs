using System;
using GARVAREN;

namespace SendMail
{
    /// <summary>
    /// Plays the COM client of GARVAREN: it creates CSendTo, holds it only as ISendTo, sends one
    /// mail and prints what each call returned.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 7)
            {
                Console.WriteLine("Usage: SendMail.exe server port from to cc subject message [file ...]");
                return 2;
            }

            ISendTo sendTo = new CSendTo();
            // No SSL and no user name, so the server is reached without authentication.
            Console.WriteLine("SmtpConnect: " + sendTo.SmtpConnect(args[0], args[1], "", "", ""));
            for (int i = 7; i < args.Length; i++)
            {
                Console.WriteLine("SmtpAttach " + args[i] + ": " + sendTo.SmtpAttach(args[i]));
            }
            bool sent = sendTo.SmtpSend(args[2], args[3], args[4], args[5], args[6]);
            Console.WriteLine("SmtpSend: " + sent);
            Console.WriteLine("SmtpDisconnect: " + sendTo.SmtpDisconnect());
            return sent ? 0 : 1;
        }
    }
}
