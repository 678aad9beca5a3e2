/*
 * Finds an attached external accessory with a protocol string containing "com.dualav.xgps", opens
 * an EASession on it, and passes bytes from its input stream to a static callback. Init resets
 * state, registers for accessory notifications and opens a session if a match is found. Listen
 * starts one background thread that builds its own instance and polls the input stream every 400
 * ms while that instance has a session. Stream events reach HandleStreamEvent through the nested
 * StreamDelegate, and end of stream closes the session. Connect and disconnect notifications are
 * coalesced: the first one queued schedules ProcessConnectionNotifications 0.6 s later, which acts
 * only on the most recent type.
 */
using System;
using System.Text;
using System.Collections.Generic;

using ExternalAccessory;
using Foundation;
using UIKit;

using Log = lorriRo.Log;
using Platform = lorriRo.Platform;
using Time = lorriRo.Time;
using System.Threading;
using lorriRo.SerialDevices;
using static lorriRo.Application.Settings;

namespace lorriRo.Adsb.DualXGPS
{
    public class Blackjack 
        : EAAccessoryDelegate
    {
        private int         _connectNotifications       = 0;
        private int         _disconnectNotifications    = 0;
        /// <summary>
        /// Set while a delayed ProcessConnectionNotifications is pending, so notifications arriving
        /// within the delay don't schedule another run; cleared when the run starts.
        /// </summary>
        private bool        _queueTimerStarted          = false;
        /// <summary>
        /// Notifications arriving within this window collapse into a single check.
        /// </summary>
        private const double    ProcessTimerDelay       = 0.6; // seconds.

        /// <summary>
        /// Protocol chosen by IsBlackjackAnAvailableAccessory and handed to SetupForBlackjack;
        /// reset to null at the start of each scan.
        /// </summary>
        private string      _matchedProtocol            = null;
        private EAAccessory _currentAccessory           = null;

        /// <summary>
        /// Non-null while the listener thread runs; Listen returns early while it is set, and
        /// _Listen clears it in its finally block.
        /// </summary>
        private static Thread                   s_ListenThread      = null;
        /// <summary>
        /// Static, so shared by every instance; while it is null, HasBytesAvailable events are
        /// ignored without reading.
        /// </summary>
        private static Action<byte[]>    s_ListenCallback    = null;

        /// <summary>
        /// Only logs to the console; the session is closed by stream end or a processed disconnect
        /// notification, not here.
        /// </summary>
        public override void Disconnected(EAAccessory accessory)
        {
            Console.WriteLine( "Disconnnected");
        }

        public void AccessoryDidDisconnect(EAAccessory accessory) {}

        /// <summary>
        /// Reads Accessory directly, so it throws a NullReferenceException until SetupForBlackjack
        /// has assigned an accessory.
        /// </summary>
        public bool                 IsAccessoryConnected    { get { return Accessory.Connected; } }

        /// <summary>
        /// Forwards events from both session streams to the owner's HandleStreamEvent; the
        /// constructor creates one per instance and OpenSession assigns it to both streams.
        /// </summary>
        public class StreamDelegate 
            : NSStreamDelegate
        {
            public Blackjack Owner;

            public StreamDelegate( Blackjack  owner ) 
            {
                Owner = owner;
            }

            public override void HandleEvent( NSStream theStream, NSStreamEvent streamEvent )
            {
                Owner.HandleStreamEvent( theStream, streamEvent );
            }
        }

        public StreamDelegate       _streamDelegate;

        /// <summary>
        /// IsPaired becomes true when a scan finds a match; IsConnected is true from a successful
        /// OpenSession until CloseSession and turns OpenSession into a no-op.
        /// </summary>
        public bool                 IsPaired        = false;
        public bool                 IsConnected     = false;

        public string               FirmwareRevision;
        public string               SerialNumber;

        public NSNotification       MostRecentNotification  = null;
        /// <summary>
        /// True when the latest queued notification was a connect, false for a disconnect; only
        /// this latest value is acted on.
        /// </summary>
        public bool                 NotificationType        = false;

        public EAAccessory          Accessory;
        public EASession            Session;
        public string               ProtocolString;

        /// <summary>
        /// ReadAvailableData copies each chunk to the start of this array, so each call overwrites
        /// the previous chunk.
        /// </summary>
        private byte[]              _streamData     = new byte[1024 * 16];   // data.
        /// <summary>
        /// Receives each raw read of at most 1023 bytes.
        /// </summary>
        private byte[]              _streamBuffer   = new byte[1024];   // buffer.

        private bool                _adsbSessionIsClosed        = true;
        private bool                _sessionsWithBlackjackAreClosed = true;
        /// <summary>
        /// Set by Init; until then ReadAvailableData returns an empty array without touching the
        /// stream.
        /// </summary>
        private bool                _appWantsADSBData           = false;

        /// <summary>
        /// Only records the accessory and protocol that OpenSession will use; nothing is opened
        /// here.
        /// </summary>
        public void SetupForBlackjack( EAAccessory accessory, string protocolString )
        {
            Log.Info( "SetupForBlackjack() - called: {0}", protocolString );

            Accessory     = accessory;
            ProtocolString = protocolString;
        }

        /// <summary>
        /// Sets this object as the accessory delegate, creates the session and opens both streams
        /// with _streamDelegate. A session without an input stream is discarded and false returned;
        /// any exception, including one from having no accessory set, is logged and reported as
        /// false.
        /// </summary>
        public bool OpenSession()
        {
            Log.Info( "Blackjack.OpenSession() - called: {0}", IsConnected );

            if ( IsConnected ) return true;

            try
            {
                Accessory.Delegate = this;
                Session = new EASession( Accessory, ProtocolString );

                if ( Session.InputStream == null )
                {
                    Log.Warn( "Blackjack.OpenSession() - failed, InputStream Null" );
                    Session = null;
                    return false;
                }

                Session.InputStream.Delegate = _streamDelegate;
                Session.InputStream.Open();

                Session.OutputStream.Delegate = _streamDelegate;
                Session.OutputStream.Open();

                // Set only after both streams have opened, so a throw above leaves IsConnected
                // false.
                IsConnected = true;

                return true;
            }
            catch ( Exception ex )
            {
                Log.Error( "Blackjack.OpenSession() - failed: {0}", ex );
                return false;
            }
        }

        /// <summary>
        /// Session and IsConnected are cleared before the streams close, with the local copy kept
        /// for closing; a second call returns at the null check, and the _Listen loop stops once
        /// its instance's Session is null.
        /// </summary>
        public void CloseSession()
        {
            if ( Session == null ) return;

            EASession session = Session;
            Session = null;
            IsConnected = false;

            session.InputStream.Close();
            session.InputStream.Delegate = null;
            session.OutputStream.Close();
            session.OutputStream.Delegate = null;
        }

        /// <summary>
        /// Returns true at once when already connected, without rescanning. Otherwise it rebuilds
        /// the accessory list and picks a match; on success it copies firmware and serial number,
        /// sets IsPaired and records accessory and protocol through SetupForBlackjack, but opens no
        /// session.
        /// </summary>
        public bool IsBlackjackAnAvailableAccessory()
        {
            if ( IsConnected ) return true;

            EAAccessoryManager manager = EAAccessoryManager.SharedAccessoryManager;

            if ( manager.ConnectedAccessories == null ) return false;

            // The list is rebuilt from the accessories connected now, so ones that have been
            // unplugged are dropped.
            _attachedAccessories.Clear();
            foreach ( EAAccessory accessory in manager.ConnectedAccessories )
            {
                // is this accessory already in our list of attached ones?
                if ( !_attachedAccessories.Contains( accessory ) )
                {
                    _attachedAccessories.Add( accessory ); // no? then add it.
                }
            }

            // Matching is a substring test, so any protocol string containing this text counts.
            string targetProtocol = "com.dualav.xgps";

            if ( _attachedAccessories.Count == 0 )
            {
                Log.Info( "IsBlackjackAnAvailableAccessory() - no accessories found." );
                return false; // nothing there..
            }

            StringBuilder sb = new StringBuilder();

            sb.AppendLine( "Blackjack Devices Found: " + _attachedAccessories.Count );

            EAAccessory matchedAccessory = null;
                        // Cleared so a protocol from an earlier scan can't carry over.
                        _matchedProtocol = null;

            // Walks from last to first. An accessory whose name prefix occurs in a matching
            // protocol string replaces any earlier choice, while a generic match is taken only
            // when nothing is chosen yet.
            for ( int ii = _attachedAccessories.Count - 1; ii >= 0; ii--)
            {
                EAAccessory accessory = _attachedAccessories[ii];
                sb.AppendLine( "  Accessory: " + accessory.Name + ", Count=" + accessory.ProtocolStrings.Length  );

                foreach ( string protocolString in accessory.ProtocolStrings )
                {
                    if ( protocolString.Contains( targetProtocol ))
                    {
                        // if there isn't a blackjack that matches its name, but it matches the general mfg name
                        // then match it.
                        if ( accessory.Name.Length > 6 )
                        {
                            // For example, a name "ABCDEFGH" gives "abcdefg", which must occur in
                            // the protocol string for a name match.
                            string subName = accessory.Name.Substring( 0, 7 ).ToLowerInvariant().Trim();

                            if ( protocolString.Contains( subName ))
                            {
                                matchedAccessory = accessory;
                            }
                        }

                        // if no specific match ever set and a general manufacturing match found, accept it.
                        if ( matchedAccessory == null )
                        {
                            matchedAccessory = accessory;
                        }
                    } 

                    // Once a protocol ending in "170" is chosen it is kept; any other matched
                    // protocol is replaced by later strings of the same accessory that contain
                    // the target protocol.
                    if  (   accessory == matchedAccessory
                        &&  protocolString.Contains( targetProtocol )
                        &&  (   _matchedProtocol == null  
                            ||  !_matchedProtocol.EndsWith( "170" )
                            )
                        )
                    {
                        // For example, strings "com.dualav.xgps.a", "com.dualav.xgps.170",
                        // "com.dualav.xgps.b" on the chosen accessory: the first is taken,
                        // replaced by the second, which the third cannot replace.
                        _matchedProtocol = protocolString;
                        sb.AppendLine("    - Protocol MATCHED!!!: " + protocolString );
                    }
                    else sb.AppendLine("    - Protocol Mismatched: '" + protocolString + "'");
                }
            }

            Log.Info( sb.ToString() );

            if ( matchedAccessory != null )
            {
                FirmwareRevision = matchedAccessory.FirmwareRevision;
                SerialNumber     = matchedAccessory.SerialNumber;
                IsPaired         = true;

                SetupForBlackjack( matchedAccessory, _matchedProtocol );
                return true;
            }

            Log.Info( sb.ToString() );
            Log.Info( "IsBlackjackAnAvailableAccessory() - failed to find match." );

            return false;
        }

        /// <summary>
        /// Clears the pending flag first, so notifications arriving during processing schedule a
        /// new run. A connect rescans and opens a session on a match; a disconnect closes the
        /// session only if the current accessory reports itself disconnected.
        /// </summary>
        public void ProcessConnectionNotifications()
        {
            _queueTimerStarted = false;

            if ( NotificationType )
            {
                if ( IsBlackjackAnAvailableAccessory() )
                {
                    OpenSession();
                    return;
                }
            }
            else
            {
                if ( Accessory.Connected ) return;
                CloseSession();
            }
        }

        /// <summary>
        /// Only the first call while no run is pending schedules processing; a connect followed
        /// within 0.6 s by a disconnect is handled as a disconnect.
        /// </summary>
        public void QueueConnectNotifications(NSNotification notification)
        {
            MostRecentNotification = notification;
            NotificationType = true;

            if ( !_queueTimerStarted )
            {
                Platform.Instance.ExecuteDelayedAction( Time.FromSeconds( ProcessTimerDelay ), ProcessConnectionNotifications );
                _queueTimerStarted = true;
            }
        }

        /// <summary>
        /// Same coalescing as the connect variant, marking the latest notification as a disconnect.
        /// </summary>
        public void QueueDisconnectNotifications( NSNotification notification )
        {
            MostRecentNotification = notification;
            NotificationType = false;

            if ( !_queueTimerStarted )
            {
                Platform.Instance.ExecuteDelayedAction( Time.FromSeconds( ProcessTimerDelay ), ProcessConnectionNotifications );
                _queueTimerStarted = true;
            }
        }

        /// <summary>
        /// Starts at most one listener; a call while it runs returns without replacing the
        /// callback.
        /// </summary>
        public static void Listen( Action<byte[]> callback )
        {
            if ( s_ListenThread != null ) return;

            s_ListenCallback = callback;

            s_ListenThread = lorriRo.Application.ThreadHandler.CreateThread( "UDPPortListener", _Listen );
            s_ListenThread.IsBackground = true;
            s_ListenThread.Priority = ThreadPriority.BelowNormal;
            s_ListenThread.Start();
        }

        /// <summary>
        /// If Init opens no session the loop never runs and the thread ends. Otherwise a
        /// HasBytesAvailable event is fed every 400 ms until the session closes. Exceptions end the
        /// loop and are logged.
        /// </summary>
        private static void _Listen()
        {
            try
            {
                Blackjack blackjack = new Blackjack();
                blackjack.Init();

                while ( blackjack.Session != null )
                {
                    Thread.Sleep( 400 );

                    blackjack.HandleStreamEvent( blackjack.Session.InputStream, NSStreamEvent.HasBytesAvailable );
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "Blackjack._Listen() - failed: {0}", ex );
            }
            finally
            {
                s_ListenThread = null;
            }
        }

        /// <summary>
        /// Makes one read per call. With _appWantsADSBData set, reads up to 1023 bytes and returns
        /// a new array of exactly that length; a zero or negative result gives an empty array.
        /// Exceptions, such as those caused by having no session, are logged and rethrown.
        /// </summary>
        public       byte[] ReadAvailableData()
        {
            try 
            {
                int offset = 0;
                int count = 0;
                int size = 0;

                if (_appWantsADSBData) {
                    // 16384 - 1024 - 1 = 15359; with offset starting at 0 the check below passes
                    // on every call.
                    int available = _streamData.Length - ADSBStreamBufferSize - 1;

                    if (offset < available) {
                        size = Session.InputStream.Read(_streamBuffer, 1023);
                        if (size > 0 && size < ADSBStreamBufferSize) {
                            Array.Copy(_streamBuffer, 0, _streamData, offset, size);
                            offset += size;
                            count++;
                        }
                    }
                    var bytes = new byte[offset];
                    Array.Copy(_streamData, bytes, offset);
                    return bytes;
                }
            }
            catch ( Exception ex )
            {
                Log.ErrorLimited( "Blackjack.ReadAvailableData() - failed with exception: {0}", ex );
                throw ex;
            }
            return new byte[0];
        }

        /// <summary>
        /// Upper bound for an accepted read, and the reserve subtracted from _streamData's length.
        /// </summary>
        private const int ADSBStreamBufferSize = 1024;

        /// <summary>
        /// Called by StreamDelegate for either stream and by the _Listen poll. End of stream closes
        /// that stream and then the whole session. Bytes are read only when a listener callback
        /// exists, and passed on only when non-empty.
        /// </summary>
        public void HandleStreamEvent( NSStream stream, NSStreamEvent evt )
        {
            switch ( evt )
            {
                case NSStreamEvent.EndEncountered:
                    stream.Close();
                    stream.Delegate = null;
                    CloseSession();
                    break;

                case NSStreamEvent.HasSpaceAvailable:
                    break;

                case NSStreamEvent.HasBytesAvailable:
                    if ( s_ListenCallback != null )
                    {
                        byte[] bytes = ReadAvailableData();

                        if ( bytes != null && bytes.Length > 0)
                        {
                            s_ListenCallback( bytes );
                        }
                    }
                    break;
            }
        }

        public void StartADSBDataFlowing()
        {
            // Returns without doing anything more when already connected.
            if ( IsBlackjackAnAvailableAccessory()) OpenSession();
        }

        public void StopADSBDataFlowing()
        {
            CloseSession();
        }

        /// <summary>
        /// Refilled on every scan; only IsBlackjackAnAvailableAccessory reads it.
        /// </summary>
        private List<EAAccessory>    _attachedAccessories       = new List<EAAccessory>();

        /// <summary>
        /// Creates the stream delegate; no accessory work happens until Init.
        /// </summary>
        public Blackjack()
        {
            _streamDelegate = new StreamDelegate( this );
        }

        /// <summary>
        /// Clears pairing, connection and device details, enables reading, registers for local
        /// accessory notifications and opens a session if a match is attached. Returns this, as in
        /// new Blackjack().Init().
        /// </summary>
        public Blackjack Init()
        {
            Log.Info( "Blackjack.Init() called" );
            base.Init();

            _appWantsADSBData = true;

            IsPaired        = false;
            IsConnected     = false;

            _adsbSessionIsClosed        = true;
            _sessionsWithBlackjackAreClosed = true;

            FirmwareRevision    = "";
            SerialNumber        = "";

            EAAccessoryManager.SharedAccessoryManager.RegisterForLocalNotifications();

            if ( IsBlackjackAnAvailableAccessory() )
            {
                OpenSession();
            }


            Log.Info( "Blackjack.Init() - completed: {0}", IsConnected );
            return this;
        }

        /// <summary>
        /// Resign active, background and terminate each close the session and stop accessory
        /// notifications.
        /// </summary>
        private void _ApplicationWillResignActive()
        {
            CloseSession();
            EAAccessoryManager.SharedAccessoryManager.UnregisterForLocalNotifications();
        }

        private void _ApplicationDidEnterBackground()
        {
            CloseSession();
            EAAccessoryManager.SharedAccessoryManager.UnregisterForLocalNotifications();
        }

        /// <summary>
        /// Foreground and active each re-register for notifications and reconnect when not
        /// connected.
        /// </summary>
        private void _ApplicationWillEnterForeground()
        {
            EAAccessoryManager.SharedAccessoryManager.RegisterForLocalNotifications();

            if ( !IsConnected && IsBlackjackAnAvailableAccessory() )
            {
                OpenSession();
            }
        }

        private void _ApplicationDidBecomeActive()
        {
            EAAccessoryManager.SharedAccessoryManager.RegisterForLocalNotifications();

            if ( !IsConnected && IsBlackjackAnAvailableAccessory() )
            {
                OpenSession();
            }
        }

        private void _ApplicationWillTerminate()
        {
            CloseSession();
            EAAccessoryManager.SharedAccessoryManager.UnregisterForLocalNotifications();
        }
    }
}
