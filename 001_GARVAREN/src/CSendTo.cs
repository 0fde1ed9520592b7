/*
 * Sends email with file attachments through System.Net.Mail for COM callers. SmtpConnect builds
 * the SmtpClient and SmtpAttach queues file paths, both as state on the instance. SmtpSend then
 * builds the message from that state, attaches the queued files, sends it and empties the queue.
 * SmtpDisconnect disposes the client. Failures in connect, attach and send are caught and returned
 * as false.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;

namespace GARVAREN
{
    [ClassInterface(ClassInterfaceType.None), Guid("e0cddd49-0cc9-429f-9142-60bcc369744b")]
    public class CSendTo : ISendTo
    {
        /// <summary>
        /// Null until SmtpConnect runs; sending without a connect throws inside SmtpSend's try, so
        /// it returns false.
        /// </summary>
        SmtpClient client = null;
        /// <summary>
        /// Paths queued by SmtpAttach, cleared by every SmtpSend call.
        /// </summary>
        ArrayList files = new ArrayList();
        public CSendTo ()
        {
        }
		
		/// <summary>
		/// An empty port means 25, and any non-empty enableSSL, even "false", turns SSL on; the
		/// timeout is fixed at 100000 ms.
		/// </summary>
		public bool SmtpConnect ( 	[MarshalAs(UnmanagedType.LPWStr)] 	 string server,
		 						 	[MarshalAs(UnmanagedType.LPWStr)] 	 string port,
		 						 	[MarshalAs(UnmanagedType.LPWStr)]	 string enableSSL,
		 						 	[MarshalAs(UnmanagedType.LPWStr)] 	 string username,
		 						 	[MarshalAs(UnmanagedType.LPWStr)] 	 string password)
		 {
			try
			{			
				// A client from an earlier connect is released before it is replaced.
				if (client != null)
				{
					client.Dispose();
				}
				client = new SmtpClient(server);
				
				// Port
				if (port.Length > 0)
				{
					// Non-numeric text such as "abc" makes Convert.ToInt32 throw, so the method
					// returns false.
					client.Port = Convert.ToInt32(port);				
				}
				else
				{
					client.Port = 25;
				}
				
				
				// Timeout
				client.Timeout = 100000;
				
				// enable ssl
				client.EnableSsl = (enableSSL.Length > 0) ? true : false;

				// user credentials
				if ((username.Length > 0) || (password.Length > 0))
				{		
					// A name or a password alone is enough; the other is passed as empty.
					client.Credentials = new NetworkCredential(username, password);	
				}
				else
				{
					// The same as UseDefaultCredentials = true, whose setter Mono does not implement.
					client.Credentials = CredentialCache.DefaultNetworkCredentials;
				}
				
				return true;
			}
			catch (Exception)
			{
			}
			
			return false;
		 }
						 	
						 	
		public bool SmtpDisconnect ()
		{
			if (client != null)
			{
				client.Dispose();
			}
			return true;
		}
		
		/// <summary>
		/// Only the path is stored; a missing file fails later, in SmtpSend.
		/// </summary>
		public bool SmtpAttach ([MarshalAs(UnmanagedType.LPWStr)] 	 string file)
		{
			try
			{
				files.Add(file);
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}						 
		 
		public bool SmtpSend (		[MarshalAs(UnmanagedType.LPWStr)] 	 string from,
		 							[MarshalAs(UnmanagedType.LPWStr)] 	 string to,
		 							[MarshalAs(UnmanagedType.LPWStr)] 	 string cc,
									[MarshalAs(UnmanagedType.LPWStr)]	 string subject,
									[MarshalAs(UnmanagedType.LPWStr)] 	 string message)
		{
			ArrayList attachmentList = new ArrayList();
			bool retval = true;
			try 
			{				
				MailMessage mail = new MailMessage(from, to, subject, message);
				
				if (!string.IsNullOrEmpty(cc))
				{
					mail.CC.Add(cc);
				}
				
				// Attachments
				foreach (string strFile in files)
				{
					// Each file is sent as application/octet-stream, with its file times copied
					// into the disposition.
					Attachment attachment  = new System.Net.Mail.Attachment(strFile, MediaTypeNames.Application.Octet); 
					
					ContentDisposition disposition = attachment .ContentDisposition;					
					disposition.CreationDate = System.IO.File.GetCreationTime(strFile);
					disposition.ModificationDate = System.IO.File.GetLastWriteTime(strFile);
					disposition.ReadDate = System.IO.File.GetLastAccessTime(strFile);
					
					mail.Attachments.Add(attachment);
					// Kept so their file handles are released below, even if the send threw.
					attachmentList.Add(attachment);
				}
				
				client.Send (mail);		
			} 
			catch (Exception) 
			{
				retval = false;
			}
			
			try
			{
				// Runs after a failed send as well, so the caller must attach the files again.
				files.Clear();	
			
				foreach (Attachment attachment in attachmentList)
				{
					attachment.Dispose();
				}	
			}
			catch (Exception) 
			{
				retval = false;
			}
			
			return retval;
		}
    }
}
