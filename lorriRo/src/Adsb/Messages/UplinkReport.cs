using System;
using System.Collections.Generic;

namespace lorriRo.Adsb.Messages
{
	/// <summary>
	/// A GDL 90 uplink data message: the message ID, 3 bytes of time of reception, then the 432
	/// bytes of a UAT ground uplink: an 8-byte header (ground station position, slot, site) and
	/// 424 bytes of application data made of information frames. Each frame keeps its 2 header
	/// bytes, so InfoFrame can read its type and its APDU.
	/// </summary>
	public class UplinkReport : IMessage
	{
		private const int HeaderLength = 4;
		private const int UatHeaderLength = 8;

		public MessageType MessageType => MessageType.UplinkData;

		/// <summary>Where the sending ground station is; Coordinate.Null when the uplink says its position is not valid.</summary>
		public Coordinate GroundStationLocation { get; private set; } = Coordinate.Null;

		public List<byte[]> DataFrames { get; } = new List<byte[]>();

		/// <summary>
		/// Decodes the message. bytesRead counts the bytes that headers and information frames took;
		/// the rest of the message is padding.
		/// </summary>
		public static UplinkReport Deserialize(byte[] msg, out uint bytesRead)
		{
			var report = new UplinkReport();
			bytesRead = 0;
			if (msg.Length < HeaderLength + UatHeaderLength)
				return report;

			int h = HeaderLength;
			bool positionValid = (msg[h + 5] & 0x01) != 0;
			if (positionValid)
			{
				// 23-bit latitude and 24-bit longitude, both in 360/2^24 degree steps.
				int uLat = (msg[h] << 15) | (msg[h + 1] << 7) | (msg[h + 2] >> 1);
				double lat = uLat * 360.0 / 16777216.0;
				if (lat > 90) lat -= 180;
				int uLon = ((msg[h + 2] & 0x01) << 23) | (msg[h + 3] << 15) | (msg[h + 4] << 7) | (msg[h + 5] >> 1);
				double lon = uLon * 360.0 / 16777216.0;
				if (lon > 180) lon -= 360;
				report.GroundStationLocation = Coordinate.FromDegrees(lat, lon);
			}
			bool appDataValid = (msg[h + 6] & 0x20) != 0;
			int pos = h + UatHeaderLength;
			if (appDataValid)
			{
				while (pos + 2 <= msg.Length)
				{
					int length = (msg[pos] << 1) | (msg[pos + 1] >> 7);
					int type = msg[pos + 1] & 0x0F;
					// A zero length with a zero type is the padding after the last frame.
					if (length == 0 && type == 0)
						break;
					if (pos + 2 + length > msg.Length)
						break;
					var frame = new byte[length + 2];
					Buffer.BlockCopy(msg, pos, frame, 0, frame.Length);
					report.DataFrames.Add(frame);
					pos += frame.Length;
				}
			}
			bytesRead = (uint)pos;
			return report;
		}
	}
}
