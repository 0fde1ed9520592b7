/*
 * COM interface, with a fixed Guid, that CSendTo implements. Every string crosses as a UTF-16
 * LPWStr, and every method returns a bool success flag.
 */
using System;
using System.Runtime.InteropServices;

namespace GARVAREN
{
    [
     Guid("600825c1-2513-4178-9286-552410793bed")
    ]
    public interface ISendTo
    {
        bool SmtpConnect ([MarshalAs(UnmanagedType.LPWStr)] 	 string server,
		 						 	[MarshalAs(UnmanagedType.LPWStr)] 	 string port,
		 						 	[MarshalAs(UnmanagedType.LPWStr)]	 string enableSSL,
		 						 	[MarshalAs(UnmanagedType.LPWStr)] 	 string username,
		 						 	[MarshalAs(UnmanagedType.LPWStr)] 	 string password);
        /// <summary>
        /// Call once per file before SmtpSend; the queue empties after each send.
        /// </summary>
        bool SmtpAttach ([MarshalAs(UnmanagedType.LPWStr)] 	 string file);
        bool SmtpSend (		[MarshalAs(UnmanagedType.LPWStr)] 	 string from,
		 							[MarshalAs(UnmanagedType.LPWStr)] 	 string to,
		 							[MarshalAs(UnmanagedType.LPWStr)] 	 string cc,
									[MarshalAs(UnmanagedType.LPWStr)]	 string subject,
									[MarshalAs(UnmanagedType.LPWStr)] 	 string message);
        bool SmtpDisconnect ();
    }
}
