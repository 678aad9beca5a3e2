/*
 * Collects purchase-related log lines in two places: an in-memory buffer, which is capped and
 * later uploaded to the server, and an appended file on disk. Debug, Info, Warn and Error record
 * "[" lines and then forward them to the general Log. OnNonPurchaseLog records other lines with a
 * "--[" tag, unless they arrive while _OnLog is forwarding. UploadBuffer drains the buffer and
 * tries to upload it three times; on failure it appends the content to a pending file.
 * EnsurePendingLogUploaded later sends that file again and deletes it on success.
 * OnPurchaseEventStarted makes the next written line carry a header block.
 */
using global::System;
using global::System.IO;
using global::System.Text;

namespace lorriRo.Licensing
{
    internal static class PurchaseLog
    {
        private static string PendingLogFilepath = Log.LogFolderPath + "_PendingPurchaseLog.txt";

        /// <summary>
        /// Attempts to Upload a Pending Log File that had failed on a previous purchase-attempt.
        /// Returns true if there is no failed purchase attempt.
        /// </summary>
        public static bool EnsurePendingLogUploaded()
        {
            try
            {
                // With no pending file there is nothing to resend, so the result is true.
                if( Utilities.Paths.FileExists( PendingLogFilepath ) )
                {
                    string contents = Utilities.Streams.ReadAllText( PendingLogFilepath ) ;

                    // The file is deleted only after the server accepts it, so a failed upload
                    // leaves it for the next call.
                    if( _UploadContents( "FAILED UPLOAD", contents ) )
                    {
                        Log.Warn( "PurchaseLog.EnsurePendingLogUploaded() - success!: {0}", PendingLogFilepath ) ;

                        Utilities.Paths.TryDeleteFile( PendingLogFilepath ) ;

                        return true ;
                    }
                    else Log.ErrorLimited( "PurchaseLog.EnsurePendingLogUploaded() - failed upload: {0}", PendingLogFilepath ) ;
                    return false ;
                }

                return true ;
            }
            catch( Exception ex )
            {
                Log.Error( "PurchaseLog.UploadPendingLog() - exception: {0}, {1}", PendingLogFilepath, ex ) ;
                // Exceptions from reading, uploading or deleting also leave the file in place and
                // report false.
                return false ;
            }
        }

        /// <summary>
        /// OnNonPurchaseLog returns early while this is set, so lines that reach it during
        /// forwarding from _OnLog are not recorded a second time.
        /// </summary>
        static bool s_IgnoreLog           = false ;
        /// <summary>
        /// An empty argument array makes _LogMessage use the text literally, so braces in lines
        /// from other logs never go through string.Format.
        /// </summary>
        static readonly object[] NullArgs = new object[0] ;

        private static bool _SavePendingLog( string phase, string buffer )
        {
            // Up to three tries, with a pause after each failure, the last one included.
            for( int tries = 3; tries > 0; tries-- )
            {
                if( __SavePendingLog( phase, buffer ) ) return true ;
                Utilities.ThreadSleep( 120 ) ;
            }

            Log.Error( "PurchaseLog._SavePendingLog() - FAILED, giving up: {0}", PendingLogFilepath ) ;
            return false ;
        }

        private static bool __SavePendingLog( string phase, string buffer )
        {
            StreamWriter writer = null ;
            try
            {
                // Append mode means each failed upload adds one delimited block, and the blocks
                // pile up until EnsurePendingLogUploaded sends the whole file.
                writer = new StreamWriter( PendingLogFilepath, true /*append*/ ) ;
                writer.WriteLine( "=== DELAYED UPLOAD: " + Time.UtcNow.ToString() + " =================" ) ;
                writer.WriteLine( "Phase:" + phase ) ;
                writer.WriteLine( buffer ) ;
                writer.WriteLine( "=== END OF DELAYED UPLOAD =================" ) ;
                return true ;
            }
            catch( Exception pEx )
            {
                Log.Error( "PurchaseLog._SavePendingLog() - failed: {0}, {1}", PendingLogFilepath, pEx ) ;
                return false ;
            }
            finally
            {
                // Errors while flushing or closing are only logged; the result chosen in try or
                // catch is still returned.
                if( writer != null )
                {
                    try
                    {
                        writer.Flush() ;
                        writer.Close() ;
                        writer.Dispose() ;
                    }
                    catch( Exception pE )
                    {
                        Log.Error( "PurchaseLog.__SavePendingLog() - exception in finally statement: {0}, {1}", PendingLogFilepath, pE ) ;
                    }
                }
            }
        }

        public static void Debug( string formattedMsg, params object[] args )
        {
            _OnLog( Log.LogLevel.Debug, formattedMsg, args ) ;
        }

        public static void Info( string formattedMsg, params object[] args )
        {
            _OnLog( Log.LogLevel.Info, formattedMsg, args ) ;
        }

        public static void Warn( string formattedMsg, params object[] args )
        {
            _OnLog( Log.LogLevel.Warning, formattedMsg, args ) ;
        }

        public static void Error( string formattedMsg, params object[] args )
        {
            _OnLog( Log.LogLevel.Error, formattedMsg, args ) ;
        }

        /// <summary>
        /// The finally block clears s_IgnoreLog even if logging throws.
        /// </summary>
        private static void _OnLog( Log.LogLevel level, string formattedMsg, params object[] args )
        {
            try
            {
                s_IgnoreLog = true ;
                _LogMessage( true, level, formattedMsg, args ) ;

                // Debug has no case here, so Debug messages go only to the purchase buffer and
                // file.
                switch( level )
                {
                case Log.LogLevel.Error:
                    Log.Error( formattedMsg, args ) ;
                    break ;
                case Log.LogLevel.Warning:
                    Log.Warn( formattedMsg, args ) ;
                    break ;
                case Log.LogLevel.Info:
                    Log.Info( formattedMsg, args ) ;
                    break ;
                }
            }
            finally
            {
                s_IgnoreLog = false ;
            }
        }

        public static void OnNonPurchaseLog( Log.LogLevel level, string textline )
        {
            if( s_IgnoreLog ) return ;

            _LogMessage( false, level, textline, NullArgs ) ;
        }

        public static void OnPurchaseEventStarted()
        {
            Log.Info( "Purchase Event Started" ) ;
            s_IsFirstLog = true ;
        }

        private static void _LogMessage( bool isPurchaseLog, Log.LogLevel severity, string formattedMsg, object[] args )
        {
            string msg = formattedMsg ;

            try
            {
                string bracket = isPurchaseLog ? "[" : "--[" ;

                // When args are given, the whole prefixed string is the format string. For
                // example, Info("paid {0}", 5) gives "[Info] [<app time>] paid 5".
                if( (args == null) || (args.Length == 0) ) msg = bracket + severity.ToString() + "] [" + Time.ApplicationTime + "] " + formattedMsg ;
                else msg = string.Format( bracket + severity.ToString() + "] [" + Time.ApplicationTime + "] " + formattedMsg, args ) ;

                // At 70000 characters or more the buffer stops growing, but lines are still
                // written to the file. A new buffer starts with a software-version line.
                if( SB.Length < 70000 )
                {
                    if( SB.Length == 0 ) { SB.AppendLine( Constants.SoftwareVersion + ":" ) ; }

                    SB.AppendLine( msg ) ;
                }

                // s_Lock serializes file writes. A null writer means one is opened for this line
                // only and closed afterwards; a writer that is already set is reused and left
                // open.
                lock( s_Lock )
                {
                    bool is_singleLine = ( s_Writer == null ) ;

                    if( is_singleLine == true ) s_Writer = new StreamWriter( FilePath, true /*append*/ ) ;

                    s_Writer.NewLine = "\r\n" ;

                    // The header is written on the first write of the process, and again on the
                    // first write after each OnPurchaseEventStarted.
                    if( s_IsFirstLog == true )
                    {
                        s_IsFirstLog = false ;

                        s_Writer.WriteLine( "++++++++++++++++++++++++++++++++++++++++: " + Constants.SoftwareVersion + ", " + Log.SoftwareVersion + ", " + Constants.LocalDeviceType.ToString() ) ;

                        s_Writer.WriteLine( "Purchase Event Started: " + Time.UtcNow.ToString() + " (utc), " + Constants.LocalDeviceType.ToString() + "\n" + Log.FilePath ) ;

                        if( License.Instance.User != null )
                        {
                            var userText = License.Instance.User?.ToString() ;
                            s_Writer.WriteLine( "   User: " + userText ) ;
                        }
                        else s_Writer.WriteLine( "   NO USER ACCOUNT ASSOCIATED." ) ;
                    }

                    s_Writer.WriteLine( msg ) ;
                    s_Writer.Flush() ;

                    if( is_singleLine == true )
                    {
                        s_Writer.Close() ;
                        s_Writer.Dispose() ;
                        s_Writer = null ;
                    }
                }
            }
            catch( Exception pEx )
            {
                // The failure also goes into the buffer, without the size cap, so it is uploaded
                // with the rest.
                Log.Error( "PurchaseLog failed!: {0}, {1}, {2}", severity, formattedMsg, pEx ) ;
                SB.AppendLine( "<ERR>Log Exception: " + formattedMsg + " : " + pEx.Message ) ;
            }
        }

        public static bool UploadBuffer( string phase )
        {
            // DumpContents empties the buffer whatever the upload result, so after a failure the
            // pending file is the only copy. A "|| " prefix is put after each newline: "a\nb"
            // becomes "a\n|| b".
            var buffer = DumpContents().Replace( "\n", "\n|| " ) ;

            if( _UploadContents( phase, buffer ) ) return true ;

            _SavePendingLog( phase, buffer ) ;

            // This message passes through _OnLog into the now-empty buffer, so it goes out with
            // the next upload.
            Error( "Failed attempt to Upload the PurchaseLog for phase: " + phase ) ;

            return false ;
        }

        private static bool _UploadContents( string phase, string contents )
        {
            for( int tries = 3; tries > 0; tries-- )
            {
                if( _AttemptUploadContents( phase, contents ) ) return true ;
                Utilities.ThreadSleep( 120 ) ;
            }
            return false ;
        }

        private static bool _AttemptUploadContents( string phase, string contents )
        {
            try
            {
                // Any response other than LRC.Success falls through to the warning, which logs the
                // full contents.
                if( Server.SendPurchaseLog( phase, contents ) == LRC.Success ) return true ;
            }
            catch( Exception ex )
            {
                Log.Error( "PurchaseLog._AttemptUploadContents() - exception: {0}, {1}", phase, ex ) ;
                return false ;
            }

            Log.Warn( "PurchaseLog._AttemptUploadContents() - did not succeed: {0}, \n{1}", phase, contents ) ;
            return false ;
        }

        /// <summary>
        /// Returns the buffer's text and clears it; the finally block clears it again even if
        /// ToString throws.
        /// </summary>
        public static string DumpContents()
        {
            try
            {
                var buffer = SB.ToString() ;
                SB.Length = 0 ;
                return buffer ;
            }
            catch( Exception pE )
            {
                Log.Error( "PurchaseLog.Dump() - failed: {0}", pE ) ;
                return "<ERR>Dump FAILED: " + pE.Message ;
            }
            finally
            {
                SB.Length = 0 ;
            }
        }

        /// <summary>
        /// Path of the persistent purchase log that _LogMessage appends to.
        /// </summary>
        static string     FilePath        = Log.LogFolderPath + "log_Purchases.txt" ;
        /// <summary>
        /// Starts true, so the very first purchase log line of the process also gets the header.
        /// </summary>
        static bool       s_IsFirstLog    = true ;
        static object     s_Lock          = new object() ;
        static StringBuilder SB           = new StringBuilder() ;
        static StreamWriter s_Writer ;
    }
}
