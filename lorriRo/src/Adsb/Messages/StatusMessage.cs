/*
 * Converts a status message to and from bytes whose length and fields depend on the firmware
 * version in byte 1. Every version carries position quality in byte 3 and a 24-bit little-endian
 * message number in bytes 4–6. Version 2 and above add UTC hours and minutes in bytes 7–8, and
 * version 3 and above add a 16-bit little-endian missed-message count in bytes 9–10.
 */
using System;

namespace lorriRo.Adsb.Messages
{
    public class StatusMessage : IMessage
    {
        public GpsQuality PositionQuality { get; set; }
        public uint CurrentMessageNumber { get; set; }
        public byte FirmwareVersion { get; set; }
        public byte UtcTimeHours { get; set; }
        public byte UtcTimeMinutes { get; set; }
        public ushort MissedMessages { get; set; }

        public MessageType MessageType
        {
            get
            {
                return MessageType.StatusMessage;
            }
        }

        public byte[] Serialize()
        {
            int bytePadding;

            // Versions 0–1 give 7 bytes, version 2 gives 9 and version 3 or later gives 11; bytes
            // 0 and 2 are left zero.
            if (FirmwareVersion > 2)
            {
                bytePadding = 11;
            }
            else if (FirmwareVersion > 1)
            {
                bytePadding = 9;
            }
            else
            {
                bytePadding = 7;
            }

            byte[] data = new byte[bytePadding];
            data[1] = FirmwareVersion;
            data[3] = (byte)PositionQuality;
            // Only the low 24 bits are written, so 0x012345 becomes 45 23 01 and any higher bits
            // are dropped.
            data[4] = (byte)CurrentMessageNumber;
            data[5] = (byte)(CurrentMessageNumber >> 8);
            data[6] = (byte)(CurrentMessageNumber >> 16);

            if (FirmwareVersion > 1)
            {
                data[7] = UtcTimeHours;
                data[8] = UtcTimeMinutes;
            }

            if (FirmwareVersion > 2)
            {
                data[9] = (byte)MissedMessages;
                data[10] = (byte)(MissedMessages >> 8);
            }

            return data;
        }

        public override string ToString()
        {
            return String.Format("PositionQuality: {0}, CurrentMessageNumber: {1}, FirmwareVersion: {2}, UtcTimeHours: {3}, UtcTimeMinutes: {4}, MissedMessages: {5}",
                PositionQuality, CurrentMessageNumber, FirmwareVersion, UtcTimeHours, UtcTimeMinutes, MissedMessages);
        }

        /// <summary>
        /// The input must be at least as long as its firmware version requires (7, 9 or 11 bytes),
        /// or indexing throws; fields for later versions stay zero.
        /// </summary>
        public static StatusMessage Deserialize(byte[] bytes)
        {
            StatusMessage m = new StatusMessage();

            m.FirmwareVersion = bytes[1];
            m.PositionQuality = (GpsQuality)(bytes[3]);
            m.CurrentMessageNumber = (UInt32)(bytes[4]);
            m.CurrentMessageNumber |= (UInt32)((bytes[5]) << 8);
            m.CurrentMessageNumber |= (UInt32)((bytes[6]) << 16);

            if (m.FirmwareVersion > 1)
            {
                m.UtcTimeHours = bytes[7];
                m.UtcTimeMinutes = bytes[8];
            }

            if (m.FirmwareVersion > 2)
            {
                m.MissedMessages = (ushort)(bytes[9]);
                m.MissedMessages |= (ushort)((bytes[10]) << 8);
            }

            return m;
        }
    }
}
