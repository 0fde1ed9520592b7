/*
 * Tests CSendTo, used through ISendTo, against SmtpSink, a local SMTP listener whose Mails list
 * pairs each received mail's envelope recipients with the parsed MimeMessage. A client connects,
 * queues attachments, sends and disconnects, and the tests check what reached the listener.
 * Failure is reported by a false return rather than an exception: sending before connecting and a
 * port text that is not a number both give false.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARVAREN;
using MimeKit;
using Xunit;

namespace Tests
{
    public class GarvarenTests
    {
        /// <summary>
        /// Each file gets its own random folder, so the attachment keeps exactly the given name
        /// (asserted below as "one.txt" and "two.csv") and files from different tests never clash.
        /// </summary>
        static string TempFile(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// DecodeTo undoes the transfer encoding MimeKit chose for the attachment, so the result
        /// can be compared with the text written by TempFile.
        /// </summary>
        static string Content(MimePart part)
        {
            MemoryStream stream = new MemoryStream();
            part.Content.DecodeTo(stream);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        [Fact]
        public void SendsMailWithCcAndAttachments()
        {
            using (SmtpSink server = new SmtpSink())
            {
                ISendTo sendTo = new CSendTo();
                Assert.True(sendTo.SmtpConnect("127.0.0.1", server.Port, "", "", ""));
                Assert.True(sendTo.SmtpAttach(TempFile("one.txt", "first file")));
                Assert.True(sendTo.SmtpAttach(TempFile("two.csv", "a;b\n1;2")));
                Assert.True(sendTo.SmtpSend("from@example.com", "to@example.com", "cc@example.com", "Report", "See the files."));
                Assert.True(sendTo.SmtpDisconnect());

                KeyValuePair<List<string>, MimeMessage> mail = server.Mails.Single();
                // The envelope recipients hold the To address and then the Cc address, in that
                // order, so a Cc mailbox is delivered and not only written into the header.
                Assert.Equal(new[] { "to@example.com", "cc@example.com" }, mail.Key);
                Assert.Equal("cc@example.com", mail.Value.Cc.Mailboxes.Single().Address);
                Assert.Equal("Report", mail.Value.Subject);
                Assert.Equal("See the files.", mail.Value.TextBody.Trim());
                MimePart[] parts = mail.Value.Attachments.Cast<MimePart>().ToArray();
                Assert.Equal(new[] { "one.txt", "two.csv" }, parts.Select(p => p.FileName));
                Assert.Equal(new[] { "first file", "a;b\n1;2" }, parts.Select(Content));
            }
        }

        [Fact]
        public void SendWithoutConnectFails()
        {
            Assert.False(new CSendTo().SmtpSend("from@example.com", "to@example.com", "", "s", "m"));
        }

        [Fact]
        public void NonNumericPortFailsConnect()
        {
            Assert.False(new CSendTo().SmtpConnect("127.0.0.1", "smtp", "", "", ""));
        }

        [Fact]
        public void AttachmentsAreClearedAfterSend()
        {
            using (SmtpSink server = new SmtpSink())
            {
                ISendTo sendTo = new CSendTo();
                sendTo.SmtpConnect("127.0.0.1", server.Port, "", "", "");
                sendTo.SmtpAttach(TempFile("one.txt", "first file"));
                Assert.True(sendTo.SmtpSend("from@example.com", "to@example.com", "", "First", "with file"));
                // No attachment is added between the two sends. The second mail arriving with none
                // shows that a successful send empties the queue of attached files.
                Assert.True(sendTo.SmtpSend("from@example.com", "to@example.com", "", "Second", "no file"));

                Assert.Single(server.Mails[0].Value.Attachments);
                Assert.Empty(server.Mails[1].Value.Attachments);
            }
        }
    }
}
