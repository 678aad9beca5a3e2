/*
 * Opens the airport NOTAM database at Constants.AirportNotamsFile as a cache separate from the one
 * in AirportNOTAM. Each access reopens the file when the cached instance is null or no longer
 * enabled.
 */
using System;
using System.IO;

using lorriRo.Data;
using lorriRo.Adsb;

namespace lorriRo.Adsb
{
    public class AirportNotamDB
    {
        public static DataFile<AirportNOTAM.AptNotamHeader, AirportNOTAM.AptNotamList> _dataFile = null;
        public static DataFile<AirportNOTAM.AptNotamHeader, AirportNOTAM.AptNotamList> DataFile
        {
            get
            {
                try
                {
                    // No lock is taken. If the file is missing, or opening it throws and the error
                    // is logged, the previous instance is returned, which may be null.
                    if (_dataFile == null || !_dataFile.IsEnabled)
                        if (File.Exists(Constants.AirportNotamsFile))
                        {
                            _dataFile = new DataFile<AirportNOTAM.AptNotamHeader,AirportNOTAM.AptNotamList>(
                                Constants.AirportNotamsFile,
                                new AirportNOTAM.AptNotamHeader.Serializer(),
                                null,
                                AirportNOTAM.DataFileFormatVersion,
                                true,
                                null,
                                null,
                                false);
                        }
                }
                catch (Exception ex)
                {
                    Log.Exceptions.Log("Load AirportNotams.DB file", ex);
                }
                return _dataFile;
            }
        }

    }
}
