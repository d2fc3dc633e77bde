/*
 * Collects recipients and file paths in managed lists, and on SendMailPopup copies them into
 * unmanaged arrays of Simple MAPI structures. It then calls MAPISendMail from MAPI32.DLL and frees
 * the arrays again. Nothing in this class empties the lists, so a later SendMailPopup passes the
 * same recipients and files again. A non-zero return code is turned into an exception that carries
 * the code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MailSender
{
    /// <summary>
    /// Opens the compose window of the user's mail client through Simple MAPI (MAPI32.DLL)
    /// </summary>
    public class MAPI
    {
        /// <summary>
        /// Recipient class values written into ulRecipClass, one for each public AddRecipient
        /// method.
        /// </summary>
        private const uint MAPI_TO = 1;
        private const uint MAPI_CC = 2;
        private const uint MAPI_BCC = 3;
        private const uint MAPI_LOGON_UI = 0x1;
        private const uint MAPI_DIALOG = 0x8;

        private readonly List<MapiRecipDesc> _recipients = new List<MapiRecipDesc>();
        private readonly List<MapiFileDesc> _files = new List<MapiFileDesc>();

        public void AddRecipientTo(string email)
        {
            AddRecipient( email, MAPI_TO );
        }

        public void AddRecipientCC(string email)
        {
            AddRecipient( email, MAPI_CC );
        }

        public void AddRecipientBCC(string email)
        {
            AddRecipient( email, MAPI_BCC );
        }

        /// <summary>
        /// Adds a file to the mail
        /// </summary>
        /// <param name="path">Path of the file</param>
        public void AddAttachment(string path)
        {
            // Only the position and path are filled in; the remaining fields keep their default
            // zero or null values.
            _files.Add( new MapiFileDesc { nPosition = 0xFFFFFFFF, lpszPathName = path } );
        }

        /// <summary>
        /// Shows the compose window of the mail client, filled in with recipients, subject, body and attachments
        /// </summary>
        public void SendMailPopup(string subject, string body)
        {
            // Both unmanaged arrays are allocated here and released in the finally block below,
            // whatever MAPISendMail returns.
            var message = new MapiMessage
            {
                lpszSubject = subject,
                lpszNoteText = body,
                nRecipCount = (uint)_recipients.Count,
                lpRecips = ToUnmanaged( _recipients ),
                nFileCount = (uint)_files.Count,
                lpFiles = ToUnmanaged( _files )
            };
            try
            {
                // No session or window handle is passed; the flags ask Simple MAPI to allow a
                // logon prompt and to show the message in a dialog instead of sending it straight
                // away.
                var error = MAPISendMail( IntPtr.Zero, IntPtr.Zero, ref message, MAPI_LOGON_UI | MAPI_DIALOG, 0 );
                if ( error != 0 )
                {
                    throw new Exception( "MAPISendMail failed with error code " + error );
                }
            }
            finally
            {
                // The counts read here match those used for allocation because nothing changes the
                // lists in between.
                FreeUnmanaged<MapiRecipDesc>( message.lpRecips, _recipients.Count );
                FreeUnmanaged<MapiFileDesc>( message.lpFiles, _files.Count );
            }
        }

        private void AddRecipient(string email, uint recipClass)
        {
            // The address carries the SMTP: prefix, while the display name keeps the bare address.
            _recipients.Add( new MapiRecipDesc { ulRecipClass = recipClass, lpszName = email, lpszAddress = "SMTP:" + email } );
        }

        private static IntPtr ToUnmanaged<T>(List<T> items)
        {
            // Elements are placed back to back, element i at offset i times the marshaled size.
            // StructureToPtr also allocates unmanaged copies of the string fields, and false means
            // it frees no earlier contents first.
            var size = Marshal.SizeOf<T>();
            var array = Marshal.AllocHGlobal( size * items.Count );
            for ( var i = 0; i < items.Count; i++ )
            {
                Marshal.StructureToPtr( items[i], array + i * size, false );
            }
            return array;
        }

        private static void FreeUnmanaged<T>(IntPtr array, int count)
        {
            var size = Marshal.SizeOf<T>();
            for ( var i = 0; i < count; i++ )
            {
                // DestroyStructure releases the unmanaged strings that StructureToPtr created for
                // each element before the block itself is freed.
                Marshal.DestroyStructure<T>( array + i * size );
            }
            Marshal.FreeHGlobal( array );
        }

        [DllImport( "MAPI32.DLL", CharSet = CharSet.Ansi )]
        private static extern uint MAPISendMail(IntPtr lhSession, IntPtr ulUIParam, ref MapiMessage lpMessage, uint flFlags, uint ulReserved);

        /// <summary>
        /// Field order and ANSI string marshaling must match the native Simple MAPI structure,
        /// since the DLL reads it through the reference; reordering or adding fields would make it
        /// read the wrong values.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi )]
        private struct MapiMessage
        {
            public uint ulReserved;
            public string lpszSubject;
            public string lpszNoteText;
            public string lpszMessageType;
            public string lpszDateReceived;
            public string lpszConversationID;
            public uint flFlags;
            public IntPtr lpOriginator;
            public uint nRecipCount;
            public IntPtr lpRecips;
            public uint nFileCount;
            public IntPtr lpFiles;
        }

        /// <summary>
        /// One entry of the recipient array that lpRecips points to; the layout rules of
        /// MapiMessage apply here too.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi )]
        private struct MapiRecipDesc
        {
            public uint ulReserved;
            public uint ulRecipClass;
            public string lpszName;
            public string lpszAddress;
            public uint ulEIDSize;
            public IntPtr lpEntryID;
        }

        /// <summary>
        /// One entry of the file array that lpFiles points to; the layout rules of MapiMessage
        /// apply here too.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi )]
        private struct MapiFileDesc
        {
            public uint ulReserved;
            public uint flFlags;
            public uint nPosition;
            public string lpszPathName;
            public string lpszFileName;
            public IntPtr lpFileType;
        }
    }
}
