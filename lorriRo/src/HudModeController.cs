/*
 * Links a head-up display instance of the app with a remote instance over UDP broadcast, and maps
 * mouse buttons to HUD actions. RemoteControl packs each GPS fix into a fixed 19-byte packet and
 * broadcasts it on the NetSync port, sending at most one packet every 10 ms. NetSync reads those
 * packets on a background thread and feeds them into GPS. NetNotify sends and reads 2-byte
 * acknowledgment packets on a second port, so an alert acknowledged on one side is also
 * acknowledged on the other. The outer Start sets up both sockets, goes fullscreen and starts the
 * sync listener; RemoteControl.Start sets up both sockets and then shares the flight plan.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using lorriRo.Alerting;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.SerialDevices;
using lorriRo.Vision3D;


namespace lorriRo
{
	public class HudModeController
	{
		/// <summary>
		/// Counts steps through the alerts form since it was opened (set to 1 on open). With
		/// AlertsCount 3, presses raise it to 2 and 3, and the next press makes it 4, which is
		/// greater than 3, so the form closes.
		/// </summary>
		private static int _alertShowCount = 0;

		/// <summary>
		/// Set on button down and checked on button up, so a press that began as part of a
		/// two-button chord does not also fire its single-button action.
		/// </summary>
		private bool _isRightMouseDown = false;
		private bool _isLeftMouseDown = false;

		//##############################################################

		public static HudModeController Instance {  get;  private set; }


		//##############################################################
		//##############################################################
		//##############################################################

		protected struct GpsUpdateData
		{
			/// <summary>
			/// Must equal the byte count Serialize writes. It sizes both packet buffers, and the
			/// listener uses it as the exact length a sync packet must have.
			/// </summary>
			public const int SerializedByteSize = 19;

			public Coordinate Location;
			public Altitude Altitude;
			public Speed Speed;
			public Angle Heading;
			public VerticalSpeed VerticalSpeed;
			public bool IsWaas;

			//##############################################################

			public void Serialize(BinaryWriter writer)
			{
				// Field order and widths here must match Deserialize. Speed, heading and vertical
				// speed are cast to short, so values outside -32768..32767 wrap.
				Location.SerializeBaseUnits(writer);

				writer.Write(Altitude._Feet);
				writer.Write((short)Speed.Knots);
				writer.Write((short)Heading._BaseUnits);
				writer.Write((short)VerticalSpeed.FPM);
				writer.Write(IsWaas);
			}

			//##############################################################

			public static GpsUpdateData Deserialize(BinaryReader reader)
			{
				// Reads fields in the same order Serialize writes them. Altitude is read as a
				// 32-bit int and the next three fields as 16-bit shorts.
				GpsUpdateData ret = new GpsUpdateData();

				ret.Location = Coordinate.FromDeserialization(reader);
				ret.Altitude._Feet = reader.ReadInt32();
				ret.Speed.Knots = reader.ReadInt16();
				ret.Heading._BaseUnits = reader.ReadInt16();
				ret.VerticalSpeed.FPM = reader.ReadInt16();
				ret.IsWaas = reader.ReadBoolean();

				return ret;
			}
		}

		/// <summary>
		/// Sender side of the sync link. The latest fix wins: a fix that arrives while a send is
		/// throttled replaces the pending one instead of queuing behind it.
		/// </summary>
		public class RemoteControl
		{
			private bool _notifyUserOfException = false;

			/// <summary>
			/// The stream wraps this fixed array and cannot grow, so a Serialize that writes more
			/// than SerializedByteSize bytes throws instead of making the packet larger.
			/// </summary>
			private byte[] _updatePacket;
			private MemoryStream _outStream;
			private BinaryWriter _streamWriter;

			//#################

			private bool _isSyncQueued = false;
			/// <summary>
			/// Holds only the newest fix. Older fixes are overwritten before they are sent when
			/// updates arrive faster than the throttle allows.
			/// </summary>
			private GpsUpdateData _nextUpdate;
			private Time _earliestTimeForNextUpdate;


			//##############################################################

			public static RemoteControl Instance { get;  private set; } = null;


			//##############################################################

			public static void Start()
			{
				Instance = new RemoteControl();

				// Flight plan sharing is turned on only if the sync socket bound; a failed
				// NetNotify setup does not stop it.
				HudModeController.NetNotify.InitializeNetworking();
				if (HudModeController.NetSync.InitializeNetworking())
				{
					FlightPlan.IsSharingToOtherDevicesNow = true;
					DataSharing.Instance.ShareFlightPlan(CurrentState.FlightPlan, isUserInitiated: true);
				}
				else
				{
					Log.Error("HudModeController.RemoteControl.Start() - failed to start");
				}
			}

			//##############################################################

			public RemoteControl()
			{
				// Buffer, stream and writer are made once and reused for every packet, so sends
				// must stay serialized under the lock.
				_updatePacket = new byte[GpsUpdateData.SerializedByteSize];
				_outStream = new MemoryStream(_updatePacket);
				_streamWriter = new BinaryWriter(_outStream);
			}

			//######################

			private void _SendNextUpdate()
			{
				// The lock is shared with SendSyncUpdate, so _nextUpdate and _isSyncQueued change
				// together.
				lock (this)
				{
					// Throttle: after a send at 100 ms the earliest next time is 110 ms. A call at
					// 104 ms marks the sync as queued and retries on each tick until 110 ms, while
					// SendSyncUpdate only replaces _nextUpdate in the meantime.
					if (Time.ApplicationTime < _earliestTimeForNextUpdate)
					{
						_isSyncQueued = true;
						Platform.Instance.ExecuteOnNextTick(_SendNextUpdate);
						return;
					}
					_earliestTimeForNextUpdate = Time.ApplicationTime + Time.FromMilliseconds(10);
					_isSyncQueued = false; // cleared before the send, so a send that throws doesn't stop later updates

					GpsUpdateData updateData = _nextUpdate;

					// Rewinds so each packet overwrites the buffer from byte 0 rather than
					// appending past the end.
					_outStream.Position = 0;
					updateData.Serialize(_streamWriter);
					// Broadcast to the NetSync port, where the other instance's NetSync listener
					// reads it.
					UDPSerialPort.BroadcastUdpMessage(_updatePacket, NetSync.PortNumber, "SyncUpdate", logThis: true);
				}
			}

			//######################

			public void SendSyncUpdate(Coordinate location, Altitude altitude, Speed? speed, Angle? heading, int? vertSpdFPM, bool waas)
			{
				try
				{
					// Fixes without both speed and heading are dropped without sending. A missing
					// vertical speed is sent as zero.
					if (speed.HasValue && heading.HasValue)
					{
						VerticalSpeed vertSpd = vertSpdFPM.HasValue ? VerticalSpeed.FromFPM(vertSpdFPM.Value) : VerticalSpeed.Zero;

						GpsUpdateData updateData = new GpsUpdateData
						{
							Location = location,
							Altitude = altitude,
							Speed = speed.Value,
							Heading = heading.Value,
							VerticalSpeed = vertSpd,
							IsWaas = waas
						};

						lock (this)
						{
							_nextUpdate = updateData;

							if (!_isSyncQueued)
							{ _SendNextUpdate(); }
						}
					}
				}
				catch (Exception ex)
				{
					// Errors are logged and shown only when speed, heading and GPS vertical speed
					// all exist. The flag limits the dialog to one per RemoteControl instance, and
					// the dialog is opened on the next tick.
					if (speed.HasValue && heading.HasValue)
					{
						if (GPS.Instance.VerticalSpeedFPM.HasValue)
						{
							Log.Error("_SendSyncUpdate() - exception: {0}", ex);
							if (!_notifyUserOfException)
							{
								_notifyUserOfException = true;
								Platform.Instance.ExecuteOnNextTick(() =>
								{
									iMessageBox.ShowModal(null, "RemoteControl 3D HUD - update failed.\n\nException: " + ex.Message,
																			"RemoteControl 3D HUD - Exception", iMessageBox.Buttons.OK);
								});
							}
						}
					}
				}
			}
		}



		//##############################################################
		//##############################################################
		//##############################################################

		public class NetNotify
		{
			/// <summary>
			/// Uses a different port from NetSync (42007), so acknowledgment packets and sync
			/// packets never share a socket.
			/// </summary>
			public static int PortNumber = 42008;
			/// <summary>
			/// Byte 0 holds FormatVersion and byte 1 holds the NotifyType; only byte 1 changes
			/// between sends.
			/// </summary>
			private static byte[] _sendPacket = new byte[2];
			public static bool IsNetworkingInitialized = false;

			private static UdpClient _udpClient = null;
			private static IPEndPoint _hostListenPoint = null;

			private Thread _listenThread = null;


			private const byte FormatVersion = 1;

			/// <summary>
			/// Sent as the second packet byte. HudAck comes from the HUD side and RemoteAck from
			/// the remote side.
			/// </summary>
			private enum NotifyType : byte
			{
				_None,
				HudAck,
				RemoteAck,
			}
			/// <summary>
			/// Caps listener restarts at three for each NetNotify instance.
			/// </summary>
			private int _recoveryCount = 0;
			private byte[] notifyPacket;

			public static NetNotify Instance { get; private set; } = null;


			//##############################################################

			internal static bool InitializeNetworking()
			{
				// Runs again after a recovery has cleared the flag. Instance is replaced before
				// the bind is tried, so it is non-null even when binding fails. The listener is
				// scheduled only when the bind succeeds.
				if (!IsNetworkingInitialized)
				{
					Instance = new NetNotify();

					try
					{
						_sendPacket = new byte[2];
						_sendPacket[0] = FormatVersion;

						_hostListenPoint = new IPEndPoint(IPAddress.Any, PortNumber);
						_udpClient = new UdpClient(PortNumber);

						IsNetworkingInitialized = true;

						Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), Instance.ListenForData);
					}
					catch (Exception ex)
					{
						Log.Error("HudModeController._InitializeNetworking() - failed: {0}", ex);
					}
				}

				return IsNetworkingInitialized;
			}

			//##############################################################

			public static void OnAlertAcknowledge()
			{
				// Remote mode is checked first, so it wins if both mode flags are set. The send is
				// delayed 700 ms in both modes.
				if (Constants.IsRemote3dHudMode)
				{
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700), Instance._OnRemoteAlertAcknowledge);
					return;
				}
				if (Constants.Is3dHudMode)
				{
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700), Instance._OnHudAlertAcknowledge);
					return;
				}
			}

			//##############################################################

			private void _OnRemoteAlertAcknowledge()
			{
				SendNotification(NotifyType.RemoteAck);
			}

			private void _OnHudAlertAcknowledge()
			{
				SendNotification(NotifyType.HudAck);
			}

			//##############################################################

			private void SendNotification(NotifyType nt)
			{
				try
				{
					// Reuses the static packet, so only the type byte is overwritten; send
					// failures are logged and not rethrown.
					_sendPacket[1] = (byte)nt;
					UDPSerialPort.BroadcastUdpMessage(_sendPacket, PortNumber, "SyncUpdate", logThis: true);
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("HudMode.Notify.SendNotification() - failed: {0}, {1}", nt, ex);
				}
			}

			//##############################################################

			internal void ListenForData()
			{
				// The non-null thread check stops a second listener. The method waits until the
				// map has rendered once, plus 1.2 s, then calls InitializeNetworking, which makes
				// a new socket only if a recovery reset the flag.
				if (_listenThread != null)
					return;

				while (AviationMap.Instance.RenderGisMapCount == 0)
				{
					Utilities.ThreadSleep(100);
				}
				Utilities.ThreadSleep(1200);
				InitializeNetworking();

				// Start listening on UDP Socket...
				_listenThread = ThreadHandler.CreateThread("HUD.UDPPortListener", () =>
				{
					int errorCount = 0;
					Time lastError = (Time.Zero);
					bool keepListening = true;

					notifyPacket = new byte[2];
					BinaryReader r = new BinaryReader(new MemoryStream(notifyPacket));
					while (keepListening)
					{
						if (_udpClient == null)
							break;

						try
						{
							Utilities.ThreadSleep(0);
							byte[] receiveBytes = _udpClient.Receive(ref _hostListenPoint);
							// Only 2-byte packets with a matching version count. Each side reacts
							// only to the other side's type: remote mode to HudAck, HUD mode to
							// RemoteAck. So a device that receives its own broadcast ignores it.
							if (receiveBytes.Length == 2)
							{
								if (receiveBytes[0] == FormatVersion)
								{
									NotifyType nt = (NotifyType)receiveBytes[1];
									if (nt == NotifyType.HudAck)
									{
										if (Constants.IsRemote3dHudMode)
										{
											_OnAcknowledgeReceived();
										}
									}
									else if (nt == NotifyType.RemoteAck)
									{
										if (Constants.Is3dHudMode)
										{
											_OnAcknowledgeReceived();
										}
									}
								}
							}
							else
							{
								if (receiveBytes == null)
							{ Log.WarnLimited("HudModController.ListenForData() - NO PACKET"); }
							else
							{ Log.WarnLimited("HudModController.ListenForData() - wrong sized packet: {0}", receiveBytes.Length); }
							}
						}
						catch (Exception ex)
						{
							// Errors more than 40 s apart restart the count. Each error sleeps 12
							// s, so back-to-back failures stay within 40 s and add up.
							Time errorDiff = Time.ApplicationTime - lastError;
							lastError = Time.ApplicationTime;
							if (errorDiff.Milliseconds > 40000)
							{
								errorCount = 0;
							}
							errorCount++;
							Log.WarnLimited("ListenFor Remote Flight Plan() - exception: {0}, {1}", errorCount, ex);
							Utilities.ThreadSleep(12000);

							// On the fifth close-together error, if fewer than three restarts have
							// run: a fresh listener is scheduled, the thread field is cleared so
							// its guard passes, the init flag is cleared so a new socket is made,
							// and this loop ends. After three restarts the loop keeps retrying
							// every 12 s.
							if (errorCount >= 5 && _recoveryCount < 3)
							{
								_recoveryCount++;
								Log.Warn("Restarting Thread for ListenFor Remote Flight Plan()...");
								Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), ListenForData);
								_listenThread = null;
								keepListening = false;
								IsNetworkingInitialized = false;
								_udpClient.Close();
							}
						}
					}
				});
				_listenThread.IsBackground = true;
				_listenThread.Priority = ThreadPriority.BelowNormal;

				_listenThread.Start();
			}

			//##############################################################

			private void _OnAcknowledgeReceived()
			{
				// Moves the acknowledgment from the listener thread onto the next platform tick,
				// where the alerts form is handled.
				Platform.Instance.ExecuteOnNextTick(AcknowledgeAlert);
			}
		}


		//##############################################################
		//##############################################################
		//##############################################################

		public class NetSync
		{
			/// <summary>
			/// Must match the port RemoteControl broadcasts to.
			/// </summary>
			public static int PortNumber = 42007;
			public static bool IsNetworkingInitialized = false;

			private static UdpClient _udpClient = null;
			private static IPEndPoint _hostListenPoint = null;

			private Thread _listenThread = null;

			private bool _notifyUserOfException = false;

			public static NetSync Instance { get; private set; } = null;

			//##############################################################

			internal static bool InitializeNetworking()
			{
				if (!IsNetworkingInitialized)
				{
					Instance = new NetSync();

					try
					{
						_hostListenPoint = new IPEndPoint(IPAddress.Any, PortNumber);
						_udpClient = new UdpClient(PortNumber);
						IsNetworkingInitialized = true;
					}
					catch (Exception ex)
					{
						Log.Error("HudModeController._InitializeNetworking() - failed: {0}", ex);
					}
				}

				return IsNetworkingInitialized;
			}

			//##############################################################
			//##############################################################

			internal void ListenForData()
			{
				if (_listenThread != null)
					return;

				while (AviationMap.Instance.RenderGisMapCount == 0)
				{
					Utilities.ThreadSleep(100);
				}
				Utilities.ThreadSleep(1200);
				InitializeNetworking();

				// Start listening on UDP Socket...
				_listenThread = ThreadHandler.CreateThread("HUD.UDPPortListener", () =>
				{
					int errorCount = 0;
					Time lastError=(Time.Zero);
					bool keepListening = true;

					// One buffer and reader are reused for every packet. Each datagram is copied
					// in and the stream is rewound under the lock before it is decoded.
					_gpsUpdatePacket = new byte[GpsUpdateData.SerializedByteSize];
					MemoryStream myMem = new MemoryStream(_gpsUpdatePacket);
					BinaryReader r = new BinaryReader(myMem);
					while (keepListening)
					{
						if (_udpClient == null)
							break;
						try
						{
							Utilities.ThreadSleep(0);
							byte[] receiveBytes = _udpClient.Receive(ref _hostListenPoint);
							if (receiveBytes.Length == GpsUpdateData.SerializedByteSize)
							{
								lock (this)
								{
									Array.Copy(receiveBytes, _gpsUpdatePacket, GpsUpdateData.SerializedByteSize);
									myMem.Position = 0;

									GpsUpdateData updateData = GpsUpdateData.Deserialize(r);
									// The fix is registered as a GPS update with a fix. Horizontal
									// accuracy is set to 2 with WAAS and 5 without.
									GPS.Instance.RegisterUpdate(updateData.Location, updateData.Altitude, updateData.Speed, updateData.Heading, updateData.IsWaas, "RemoteHudController");
									GPS.Instance.HasFix = true;
									GPS.Instance.SetHorizontalAccuracy(updateData.IsWaas ? 2d : 5d, "HudSynced");
									// Vertical speed is not part of RegisterUpdate, so it is kept
									// in this static for other code to read; it is written from
									// the listener thread.
									LastVerticalSpeedUpdate = updateData.VerticalSpeed;
									continue;
								}
							}

							if (receiveBytes == null)
							{	Log.WarnLimited("HudModController.ListenForData() - NO PACKET"); }
							else 
							{	Log.WarnLimited("HudModController.ListenForData() - wrong sized packet: {0}", receiveBytes.Length); }
							continue;
						}
						catch (Exception ex)
						{
							Time errorDiff = Time.ApplicationTime - lastError;
							lastError = Time.ApplicationTime;
							if (errorDiff.Milliseconds > 40000)
							{
								errorCount = 0;
							}
							errorCount++;
							Log.WarnLimited("ListenFor Remote Flight Plan() - exception: {0}, {1}", errorCount, ex);
							Utilities.ThreadSleep(12000);

							if (errorCount >= 5 && _recoveryCount < 3)
							{
								_recoveryCount++;
								Log.Warn("Restarting Thread for ListenFor Remote Flight Plan()...");
								Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), ListenForData);
								_listenThread = null;
								keepListening = false;
								IsNetworkingInitialized = false;
								_udpClient.Close();
							}
						}
					}
				});
				_listenThread.IsBackground = true;
				_listenThread.Priority = ThreadPriority.BelowNormal;

				_listenThread.Start();
			}
			public static VerticalSpeed LastVerticalSpeedUpdate;
			private int _recoveryCount = 0;
			private byte[] _gpsUpdatePacket;
			private GpsUpdateData _lastGpsUpdate;
			private string _last_fpSS;
			private string _last_fpPD;
			public static string Last_PlanText;
			private string _last_PlateText;
		}

		//##############################################################
		//##############################################################
		//##############################################################

		public static void Start()
		{
			Instance = new HudModeController();

			// Both sockets are bound here. NetNotify schedules its own listener, while the sync
			// listener is scheduled below.
			HudModeController.NetSync.InitializeNetworking();
			HudModeController.NetNotify.InitializeNetworking();

			EFIS.Instance.Activate(true);

			// need to start in fullscreen for head tracking...
			if (!EFIS.Instance.IsFullScreen)
			{
				Vision3D.EfisMode.Instance.ToggleFullscreen();
			}

			// Instance is set even if binding failed, so this call does not hit null.
			// ListenForData then retries initialization itself.
			Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), NetSync.Instance.ListenForData);
		}

		/// <summary>
		/// Mouse Input 
		/// </summary>
		public void OnLeftMouseDown()
		{
			_isLeftMouseDown = true;
			_OnBothDown();
		}

		/// <summary>
		/// Mouse Input 
		/// </summary>
		private void _OnBothDown()
		{
			// A chord resets head tracking and clears both flags, so the matching button-up events
			// return early and do not acknowledge alerts or change the layout. With no GPS fix it
			// also sets altitude to 40000 ft.
			if (_isLeftMouseDown && _isRightMouseDown)
			{
				_isLeftMouseDown = false;
				_isRightMouseDown = false;

				EFIS.ResetHeadTracking?.Invoke();

				if (!GPS.Instance.HasFix)
				{
					GPS.Instance.SetAltitude(Altitude.FromFeet(40000), Time.ApplicationTime);
				}
			}
		}

		/// <summary>
		/// Mouse Input 
		/// </summary>
		public void OnLeftMouseUp()
		{
			if (!_isLeftMouseDown)
				return;

			_isLeftMouseDown = false;

			// Acknowledges locally first, then tells the other instance through NetNotify after
			// its 700 ms delay.
			AcknowledgeAlert();
			HudModeController.NetNotify.OnAlertAcknowledge();
		}


		/// <summary>
		/// Also called on a tick when a peer's acknowledgment arrives. With the form visible it
		/// acknowledges the current alert if that alert is active and unacknowledged, otherwise it
		/// moves to the next alert. Once the show count passes AlertsCount it closes the form
		/// instead. With the form hidden it opens the form only if the warnings icon is visible.
		/// </summary>
		public static void AcknowledgeAlert()
		{
			var alertsForm = AlertsForm.ActiveInstance;

			if (alertsForm != null && alertsForm.Visible)
			{
				if (!alertsForm.IsOpenedOnlyToAcknowledgeAlerts)
				{
					_alertShowCount++;
					if (_alertShowCount > AlertsForm.AlertsCount)
					{
						alertsForm.Close();
						return;
					}
				}

				Alert currentAlert = AlertsForm.CurrentAlert;

				if (alertsForm.IsOpenedOnlyToAcknowledgeAlerts
					|| (currentAlert != null
						&& !currentAlert.IsAcknowledged && currentAlert.IsActive))
				{
					alertsForm.OnAcknowledgeClick();
				}
				else
				{
					alertsForm.OnNextClick();
				}
			}
			else
			{
				if (CurrentState.App._picWarnings.Visible)
				{
					_alertShowCount = 1;
					AlertsForm.ShowInstance(false);
				}
			}
		}

		/// <summary>
		/// Mouse Input 
		/// </summary>
		public void OnRightMouseDown()
		{
			_isRightMouseDown = true;
			_OnBothDown();
		}

		/// <summary>
		/// Mouse Input 
		/// </summary>
		public void OnRightMouseUp()
		{
			if (!_isRightMouseDown)
				return;

			_isRightMouseDown = false;

			// Cycles layouts and wraps at the end: with three groups and group 2 active, (2 + 1) %
			// 3 selects group 0.
			int ig = (CurrentState.PersistentState.ActiveInstrumentGroup + 1) % CurrentState.InstrumentSettings.InstrumentGroups.Count;
			CurrentState.App.SelectInstrumentGroup(ig);
			var group = CurrentState.InstrumentSettings.InstrumentGroups[ig];
			CurrentState.App.MessageControl.AddMessage(2, "Instr Layout: " + group.Name);
		}

		/// <summary>
		/// Mouse Input 
		/// </summary>
		public void OnMiddleMouseDown()
		{ }

		/// <summary>
		/// Mouse Input 
		/// </summary>
		public void OnMiddleMouseUp()
		{ }
	}
}
