/*
 * Runs a timed stress test. BurninConfig is read from BurninConfig.xml in the data directory, or
 * defaults are used, and demo mode starts at the configured coordinates. A one-second timer then
 * drives periodic course, zoom, EFIS, map mode and airport or navaid search actions, each firing
 * when the tick count is a multiple of its configured interval. After NumMinutes the timer stops,
 * demo mode ends, a summary box appears, then mode, zoom and location are restored and the GPS is
 * reset. The static ExecutingBurninTest flag is true from the start of the run until that cleanup
 * begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using lorriRo.Alerting;
using lorriRo.Forms;

namespace lorriRo.Application
{
	public class BurninTester
	{
		/// <summary>
		/// Holds the tester created by ExecuteBurninTest so its timer and state live for the whole
		/// run; each call replaces it with a new one.
		/// </summary>
		static BurninTester _instance;
        public static bool ExecutingBurninTest;//used by AppLogic.

		/// <summary>
		/// Settings persisted by XmlSerializer through the public read/write properties; the field
		/// initializers supply the value of any element absent from the file.
		/// </summary>
		public class BurninConfig
		{
			/// <summary>
			/// Test length in minutes; ExecuteBurnInTestInternal multiplies it by 60 to get the
			/// tick limit, so 240 gives 14400 one-second ticks.
			/// </summary>
			int _numMinutes = 240;
			int _demoLoopSleepMills = 1000;
			Speed _demoSpeed = Speed.FromKnots(5000);
			/// <summary>
			/// This and the other interval fields are counts of one-second timer ticks and are used
			/// as divisors in BurnInTest_Tick, so each must be above zero.
			/// </summary>
			int _changeCourseSeconds = 3;
			int _changeZoomSeconds = 30;
			int _changeModeSeconds = 60;
			/// <summary>
			/// Values are cast to AviationMap.ModeType and cycled through; the list starts empty
			/// and BurninConfigDefault fills it with 0 to 3.
			/// </summary>
			List<int> _modeIndexes = new List<int>();
			int _airportGeosearchSeconds = 600;
			int _airportTextSearchSeconds = 850;
			int _efisToggleSeconds = 80;
			double _startLat = 35.11;
			double _startLon = -96.48;

			/// <summary>
			/// Copied to Log.Exceptions.ShowMessage when the test starts.
			/// </summary>
			bool _popErrors;
			public double StartLat
			{
				get { return _startLat; }
				set { _startLat = value; }
			}

			public double StartLon
			{
				get { return _startLon; }
				set { _startLon = value; }
			}

			public bool PopErrors
			{
				get { return _popErrors; }
				set { _popErrors = value; }
			}
			
			public int NumMinutes
			{
				get { return _numMinutes; }
				set { _numMinutes = value; }
			}

			public int DemoLoopSleepMills
			{
				get { return _demoLoopSleepMills; }
				set { _demoLoopSleepMills = value; }
			}

			public Speed DemoSpeed
			{
				get { return _demoSpeed; }
				set { _demoSpeed = value; }
			}
			
			public int EfisToggleSeconds
			{
				get { return _efisToggleSeconds; }
				set { _efisToggleSeconds = value; }
			}

			public int ChangeCourseSeconds
			{
				get { return _changeCourseSeconds; }
				set { _changeCourseSeconds = value; }
			}
			
			public int ChangeZoomSeconds
			{
				get { return _changeZoomSeconds; }
				set { _changeZoomSeconds = value; }
			}

			public int ChangeModeSeconds
			{
				get { return _changeModeSeconds; }
				set { _changeModeSeconds = value; }
			}

			public List<int> ModeIndexes
			{
				get { return _modeIndexes; }
				set { _modeIndexes = value; }
			}

			public int AirportGeosearchSeconds
			{
				get { return _airportGeosearchSeconds; }
				set { _airportGeosearchSeconds = value; }
			}

			public int AirportTextSearchSeconds
			{
				get { return _airportTextSearchSeconds; }
				set { _airportTextSearchSeconds = value;}
			}

			/// <summary>
			/// A readable file returns its deserialized settings. A missing file yields
			/// BurninConfigDefault, while a read failure is logged and yields a plain new config
			/// whose ModeIndexes is empty.
			/// </summary>
			public static BurninConfig Load(string filename)
			{
				if(File.Exists(filename))
				{
					try
					{
						XmlSerializer ser = new XmlSerializer(typeof(BurninConfig));
						FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
					
						BurninConfig bc = (BurninConfig)ser.Deserialize(fs);
						                   	                              
						fs.Close();

						return bc;
					}
					catch(Exception ex)
					{
						Log.Exceptions.Log("Load BurninConfig Exception", ex);
						return new BurninConfig();
					}
				}

				return BurninConfigDefault();                                                 
			}

			public static BurninConfig BurninConfigDefault()
			{
				var config = new BurninConfig();
				config.ModeIndexes = new List<int>(new int[]{0,1,2,3});
				
                return config;
			}

			/// <summary>
			/// Writes to the same data-directory file Load reads, replacing it; a failure shows a
			/// modal error box instead of throwing.
			/// </summary>
			public void Save()
			{
                string filename = Constants.DataDir + "BurninConfig.xml";

			    try
			    {
			        XmlSerializer ser = new XmlSerializer(typeof(BurninConfig));
			        FileStream fs = new FileStream(filename, FileMode.Create);
                                       
			        ser.Serialize(fs, this);
			        fs.Close();
			    }
			    catch(Exception)
			    {
			        iMessageBox.ShowModal(
			            CurrentState.AppForm,
			            "Unable to save BurninConfig",
			            "Error",
			            iMessageBox.Buttons.OK);
			    }
			}
		}
	    /// <summary>
	    /// Starts the test only when the user answers Yes.
	    /// </summary>
	    public static void ConfigureForBurnin()
	    {
            iDialogResult result = iMessageBox.ShowModal(null, "Do you want to start a Burn-In Test? ", "Start Burn-In Test?", iMessageBox.Buttons.YesNo);

            if (result == iDialogResult.Yes)
	        {
                BurninTester.ExecuteBurninTest();
	        }
	    }

	    public static void ExecuteBurninTest()
	    {
	        _instance = new BurninTester();

	        _instance.ExecuteBurnInTestInternal();
	    }

        /// <summary>
        /// Ticks elapsed since the start; it is incremented before any interval check, so an action
        /// with interval N first fires on tick N, not tick 0.
        /// </summary>
        int _burnInSecondCount;
        /// <summary>
        /// Tick limit compared with greater-than, so a limit of 14400 ends the run on tick 14401.
        /// </summary>
        int _burnInEndTicks;
        BurninConfig _burnInConfig;
        /// <summary>
        /// Position in ModeIndexes of the current map mode; it starts at 0 and is advanced before
        /// each use.
        /// </summary>
        int _burnInModeIndex;
        ITimer _burnInTestTimer;
     
		public void ExecuteBurnInTestInternal()
		{
            UI.Instance.DebugTimings_Create(CurrentState.AppForm).Show();

            _burnInConfig = BurninConfig.Load(Constants.DataDir + "BurninConfig.xml");
				                                                    
			_burnInEndTicks = _burnInConfig.NumMinutes * 60;

            Log.Exceptions.ShowMessage = _burnInConfig.PopErrors;
           
			DemoController.DemoLoopSleepTime = _burnInConfig.DemoLoopSleepMills;
			DemoController.DemoSpeed = _burnInConfig.DemoSpeed;
    		// Course starts at 90 degrees and is lowered by one degree at each course interval.
    		DemoController.DemoCourse = Angle.FromDegrees(90);
			DemoController.BeginDemoMode(Coordinate.FromDegrees(_burnInConfig.StartLat, _burnInConfig.StartLon));

            // One-second interval; BurnInTest_Tick counts each call as one second.
            _burnInTestTimer = new Timer("BurnInTest", 1000, BurnInTest_Tick);
            _burnInTestTimer.Enabled = true;

            ExecutingBurninTest = true;
		}

        bool _in_BurnInTest_Tick;

	    /// <summary>
	    /// Several actions can fire on the same tick: with the default intervals, tick 240 triggers
	    /// course (3), zoom (30), mode (60) and EFIS (80).
	    /// </summary>
	    void BurnInTest_Tick(object sender, EventArgs e)
	    {
	        //eliminate re-entrancy.
	        if (_in_BurnInTest_Tick)
	            return;

	        try
	        {
	            // The flag is cleared in finally so an exception from any action does not block
	            // later ticks; while it is set, any tick arriving during a running one, including
	            // its modal boxes, is skipped.
	            _in_BurnInTest_Tick = true;
	            _burnInSecondCount++;

				if(_burnInSecondCount % _burnInConfig.ChangeCourseSeconds == 0)
				{
					// With the default 3-second interval the course turns one degree every 3 s, a
					// full circle in 1080 s; the result is normalized after the subtraction.
					Angle newCourse = DemoController.DemoCourse - Angle.FromDegrees(1);
					newCourse.Normalize();
					DemoController.DemoCourse = newCourse;
				}

				if(_burnInSecondCount % _burnInConfig.ChangeZoomSeconds == 0)//check every 30 seconds
				{
					// At zoom level 23 it jumps back to 1, otherwise the zoom-out handler runs;
					// airplane tracking is switched on either way.
					if(CurrentState.PersistentState.ZoomLevel == 23)
			    		CurrentState.PersistentState.ZoomLevel = 1;
	              else
	                CurrentState.App.picZoomOut_Click(null);

					CurrentState.AviationMap.TrackingAirplane = true;
				}
				
				if(_burnInSecondCount % _burnInConfig.EfisToggleSeconds == 0)
				{
					// Alternates EFIS on and off at each interval, going by its current state.
					if(EFIS.Instance.IsActive)
						EFIS.Instance.Deactivate();
					else
						EFIS.Instance.Activate(true);
				}


				if(_burnInSecondCount % _burnInConfig.ChangeModeSeconds == 0)//check every minute
				{
					// Advance, then wrap: with modes {0,1,2,3} the first change at 60 s selects
					// index 1, then 2, 3, 0 and so on.
					_burnInModeIndex++;

					if(_burnInModeIndex > _burnInConfig.ModeIndexes.Count - 1)
						_burnInModeIndex = 0;

					MapModeController.SetMode(
						"BurnTest", 
						(AviationMap.ModeType)_burnInConfig.ModeIndexes[_burnInModeIndex]
	                    );
				}

	  			if(_burnInSecondCount % _burnInConfig.AirportGeosearchSeconds == 0)//check every 10 mins
				{
					// Searches within 50 nautical miles of the current location; the return value
					// is discarded.
					NavDB.Find.AirportsByLocation(
						CurrentState.PersistentState.CurrentLocation,
	                    Distance.FromNauticalMiles(50),
						26,
						false,
						false);
				}			

	  			if(_burnInSecondCount % _burnInConfig.AirportTextSearchSeconds == 0)
				{
				string alpha = "";
				// Builds three random letters: floor(26 * NextDouble() + 65) gives codes 65 to 90,
				// the uppercase A to Z.
				Random rnd = new Random();

				for(int i = 1; i<= 3; i++)
				{
						char c = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * rnd.NextDouble() + 65)));
				 		alpha += c;
				}

					NavDB.Find.AirportsByText(alpha,true);
					NavDB.Find.NavaidsByText(alpha,true);
				}

				// Ends the run once the tick count passes the limit; the timer is disabled first
				// so no later tick repeats this cleanup.
				if(_burnInSecondCount > _burnInEndTicks)
				{
	                _burnInTestTimer.Enabled = false;
	                ExecutingBurninTest = false;

					DemoController.TerminateDemoMode();

	                iMessageBox.ShowModal(
	                    CurrentState.AppForm,
						"Test Complete\r\n\r\n" + GetDeviceSummaryText() + "\r\n\r\npress OK to reset GPS",
						"Done",
						iMessageBox.Buttons.OK,
	                    iMessageBox.Location.Center);

					// Restores a fixed end state: VFR mode, zoom 16 and the configured start
					// location, saved before the GPS reset.
					MapModeController.SetMode(
						"BurnTest2", 
						lorriRo.AviationMap.ModeType.VFR
						);

					CurrentState.PersistentState.ZoomLevel = 16;

					CurrentState.PersistentState.CurrentLocation = Coordinate.FromDegrees(_burnInConfig.StartLat, _burnInConfig.StartLon);
					CurrentState.PersistentState.SaveIfNeeded(true);

					CurrentState.Gps.Reset();

	                iMessageBox.ShowModal(
	                    CurrentState.AppForm,
						"Reset complete, unplug now.",
						"Done",
						iMessageBox.Buttons.OK,
	                    iMessageBox.Location.Center);
				}
	        }
	        finally
	        {
	            _in_BurnInTest_Tick = false;
	        }
	    }
		

		/// <summary>
		/// Returns a fixed string that is inserted into the completion message.
		/// </summary>
		public static string GetDeviceSummaryText()
		{
		    return "[LicensingInfo-StubbedOut]";
		}

	 	/// <summary>
	 	/// Reports the Streets license state by pairing the first .lyc file name with the OS major
	 	/// version. A name containing 720 matches major version 6 and any other name matches 5; a
	 	/// mismatch or no license file yields a marked warning string.
	 	/// </summary>
	 	static string StreetsInfoText()
		{
		    if (Directory.Exists(Constants.SDCard + "iFlyStreets"))
	    {
	        string[] licenseFile = Directory.GetFiles(Constants.SDCard + "iFlyStreets\\License", "*.lyc");

	        if (licenseFile.Length == 0)
	            return "!!!!NO LICENSE!!!!";

	        if (licenseFile[0].Contains("720"))
	        {
	            if (Environment.OSVersion.Version.Major == 6)
	                return "installed/720";
	            return "!!!!installed/700  mismatch!!!!";
	        }

	        if (Environment.OSVersion.Version.Major == 5)
	            return "installed/700";
	        return "!!!!installed/720  mismatch!!!!";
	    }
	    
        return "Not installed";
		}

		/// <summary>
		/// Drives the mode menu by simulated input: a click at x 20, 85 pixels above the bottom,
		/// then one NumPad2 key per step of _burnInModeIndex with 250 ms pauses, then Enter.
		/// DoEvents after each input lets the form process it.
		/// </summary>
		void SelectMode()
		{
			//click the mode button.
            Platform.SendMouse.DoMouseClick(CurrentState.AppForm.Handle, 20, Constants.Height - 85);
			Platform.Instance.DoEvents("BurninTester");
            
			Utilities.ThreadSleep(500);

		//'k': start back at non-PFD         
         for(int i=0;i<_burnInModeIndex;i++)
         {
				Platform.SendKeys.Send(lorriRo.Forms.iKeys.NumPad2);
			 	Platform.Instance.DoEvents("BurninTester");
			 	Utilities.ThreadSleep(250);
          }
			Platform.SendKeys.Send(lorriRo.Forms.iKeys.Enter);
			Platform.Instance.DoEvents("BurninTester");
		}


		/// <summary>
		/// Blocking sequence of four 30-second legs, each setting the map mode or zoom and a new
		/// course, about 120 s in total on the calling thread.
		/// </summary>
		void TestScript()
		{
			//PFD simulator			
			CurrentState.PersistentState.ZoomLevel = 14;
			
			MapModeController.SetMode("BurnTest4", AviationMap.ModeType.VFR);
			CurrentState.AviationMap.TrackingAirplane = true;
			
			DemoController.DemoCourse = Angle.FromDegrees(315);
	
			wait(30);
	
			MapModeController.SetMode("BurnTest3", AviationMap.ModeType.LowIFR);
			DemoController.DemoCourse = Angle.FromDegrees(45);

			wait(30);

			MapModeController.SetMode("BurnTest5", AviationMap.ModeType.Vector);
			DemoController.DemoCourse = Angle.FromDegrees(135);

			wait(30);

			CurrentState.PersistentState.ZoomLevel = 21;
    		DemoController.DemoCourse = Angle.FromDegrees(225);
    
			wait(30);
		}

		/// <summary>
		/// Blocks the calling thread for the given number of seconds in one-second sleeps; zero or
		/// a negative value returns at once.
		/// </summary>
		public void wait(int seconds)
		{
			for(int i = 1; i <= seconds; i++)
			{
				Utilities.ThreadSleep(1000);
			}
		}


  		private delegate void PicModeClickDelegate(MapControl mc);
  		private delegate void VoidMethodCaller();
	}
}
