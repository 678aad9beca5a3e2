/*
 * Reads the software version history file and shows the newest entry plus up to three older ones
 * when the newest version differs from the last accepted one, or always when forced. Each entry in
 * the file is a version line, a date line, and text lines ended by a line starting with "___". The
 * shared s_TextBuilder first gathers each entry's text in ReadNextVersionFromStream, then is
 * reused to build the displayed text. For this reason ShowWhatsNew must create the builder before
 * reading. Any failure simply skips the form, and the reader is always closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using lorriRo.Data;
using lorriRo.Controls;
using lorriRo.MapLayers;
using lorriRo.Data;

namespace lorriRo.Application
{
    public class WhatsNewHandler
    {
        static StringBuilder s_TextBuilder;
        
	    public static void ShowWhatsNewIfNotYetAccepted()
	    {
            ShowWhatsNew( false );
	    }
        
        public static void ShowWhatsNew( bool evenIfAccepted )
        {
            string versionFile = Constants.SoftwareVersionFilePath;
            StreamReader reader = null;
            try
            {
                reader = File.OpenText( versionFile );
                s_TextBuilder = new StringBuilder();
                var verInfo = VersionInfo.ReadNextVersionFromStream( reader );
                // A plain string comparison, so any difference from the accepted version string
                // counts as new.
                bool isNewVersion = verInfo.Version != CurrentState.PersistentState2.LastAcceptedSoftwareVersion;
				if ( evenIfAccepted || isNewVersion )
                {
                    var verInfos = new List<VersionInfo>();
                    verInfos.Add( verInfo );
                    // At most three more entries are read after the first. Reading stops early at
                    // the end of the file or at an entry with no text.
                    while ( verInfos.Count < 4 ) // keep a history of max 4 versions
                    {
                        VersionInfo nextVerInfo = VersionInfo.ReadNextVersionFromStream( reader );
                        if ( nextVerInfo == null )
                        {
                            break;
                        }
                        verInfos.Add( nextVerInfo ); 
                    }
                    
                    // Cleared because the last read left that entry's text in the same builder.
                    s_TextBuilder.Length = 0;
                    bool isFirst = true;
                    foreach ( var vi in verInfos )
                    {
                        if ( isFirst )
                        {
                            isFirst = false;
                        }
                        else
                        {
                            s_TextBuilder.AppendLine();
                            if ( Constants.IsCompactLayout && Constants.IsPortraitMode )
                            {
                                s_TextBuilder.AppendLine( "====================" );
                            }
                            else
                            {
                                s_TextBuilder.AppendLine( "=========================" );
                            }
                        }
                        
                        string sec_title = "Version: " + vi.Version + " (" + vi.Date + ")";
                        
                        s_TextBuilder.AppendLine( sec_title );
                        
                        // The underline is the title length plus seven dashes, so a 20-character
                        // title gets 27.
                        s_TextBuilder.AppendLine( new string('-', sec_title.Length + 7) );

                        s_TextBuilder.AppendLine( vi.Text );
                    }

                    string text = s_TextBuilder.ToString();

                    UI.Instance.ShowWhatsNewForm( isNewVersion, verInfo.Version, text );
                    
                    // The upgrade check runs only when a version not yet accepted is shown.
                    if ( isNewVersion )
                    {
                        _HandleUpgradeToVersion12_1();
                    }
                }
            }
            catch
            {
                // Any failure ends the method without showing the form. This includes an empty
                // file, where no first entry is read.
                return;
            }
            finally
			{
				if ( reader != null )
				{
					reader.Close();
				}
			}
        }
        
        public class VersionInfo
        {
            public string Version;
            public string Date;
            public string Text;
            
            /// <summary>
            /// Consumes the version and date lines, then text up to and including the "___"
            /// separator or the end of the stream. It returns null when the text is empty or there
            /// is no version line, and logs and returns null on exceptions.
            /// </summary>
            public static VersionInfo ReadNextVersionFromStream( StreamReader reader )
            {
                try
                {
                    string version = reader.ReadLine();
                    string date = reader.ReadLine();
                    s_TextBuilder.Length = 0;
                    while ( !reader.EndOfStream )
                    {
                        string line = reader.ReadLine();
                        if ( line.StartsWith( "___" ) )
                        {
                            break;
                        }
                        s_TextBuilder.AppendLine( line );
                    }
                    string text = s_TextBuilder.ToString();
                    if ( String.IsNullOrEmpty( text ) || version == null )
                    {
                        return null;
                    }
                    return new VersionInfo( version, date, text );
                }
                catch ( Exception ex )
                {
                    Log.Error( "ReadNextVersionFromStream() - failed with exception: {0}", ex );
                    return null;
                }
            }
            
            public VersionInfo( string version, string date, string text )
            {
                this.Version = version;
                this.Date = date;
                this.Text = text;
            }
        }
        
        /// <summary>
        /// Prompts to enable helicopter support only when it is not yet allowed but the current
        /// aircraft profile uses the helicopter map icon.
        /// </summary>
        private static void _HandleUpgradeToVersion12_1()
        {
            if ( !AircraftProfile.IsCurrentHeloAllowed && AircraftProfile.Current.IsMapIconHELO )
            {
                AircraftProfile.Current.PromptUserToEnableHELO( "iFly EFB version 12.1 released in May of 2023 has added support for Heliports and Helicopter Charts.  You currently have a 'Helicopter' map icon", true );
            }
        }

    }
}
