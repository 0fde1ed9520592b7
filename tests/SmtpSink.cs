/*
 * Receives mail from a program under test on a free loopback port. A background thread accepts one
 * connection at a time and Session answers SMTP commands, collecting RCPT TO addresses. On DATA it
 * reads the body up to the lone "." line, parses it with MimeKit and stores it in Mails under a
 * lock. Dispose stops the listener, which makes the pending accept throw and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MimeKit;

namespace Tests
{
    /// <summary>
    /// A plain SMTP receiver on a free loopback port that keeps each mail's recipients and parsed
    /// message. netDumbster is not used: under Mono its parser throws on any attachment that has no
    /// Content-ID, and the mails GARVAREN sends have none.
    /// </summary>
    class SmtpSink : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each entry pairs one message's recipients with its parsed message; reads from another
        /// thread should lock on Mails.
        /// </summary>
        public readonly List<KeyValuePair<List<string>, MimeMessage>> Mails = new List<KeyValuePair<List<string>, MimeMessage>>();

        public SmtpSink()
        {
            listener.Start();
            // A background thread does not keep the test process alive if Dispose is never called.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port.ToString(); }
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Session(new StreamReader(client.GetStream(), Encoding.ASCII), new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" });
                    }
                }
            }
            catch (SocketException)
            {
            }
        }

        void Session(StreamReader reader, StreamWriter writer)
        {
            List<string> recipients = new List<string>();
            writer.WriteLine("220 localhost");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string command = line.ToUpperInvariant();
                if (command.StartsWith("RCPT TO:"))
                {
                    // Substring(8) drops the eight characters of "RCPT TO:" and the trim strips
                    // spaces and angle brackets, so "RCPT TO: <x>" gives "x".
                    recipients.Add(line.Substring(8).Trim(' ', '<', '>'));
                }
                if (command == "DATA")
                {
                    writer.WriteLine("354 end with .");
                    StringBuilder data = new StringBuilder();
                    while ((line = reader.ReadLine()) != ".")
                    {
                        // A leading dot doubled by the sender is removed, reversing SMTP
                        // dot-stuffing.
                        data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    }
                    lock (Mails)
                    {
                        Mails.Add(new KeyValuePair<List<string>, MimeMessage>(recipients, MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString())))));
                    }
                    // A new list per message keeps one mail's recipients out of the next mail's
                    // entry.
                    recipients = new List<string>();
                }
                // Every other command, including EHLO and MAIL FROM, simply gets "250 ok".
                writer.WriteLine(command == "DATA" ? "250 queued" : command == "QUIT" ? "221 bye" : "250 ok");
                if (command == "QUIT")
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
