/*
 * Runs one request/reply exchange with the device over a new TCP connection. The request header is
 * sent as a 4-byte length followed by its protobuf encoding. Any payload follows in blocks of up
 * to 16384 bytes, each preceded by its length and CRC32. The reply is read in the same framing.
 * Any exception from connecting, reading or parsing makes Transact return null.
 */
namespace lorriRo.Adsb.Dynon;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Oanp;

public class SkyViewWiFi_TCPClient
{
    /// <summary>
    /// The connection is opened and closed inside each call. reply_payload stays null unless a
    /// reply with payload is fully read.
    /// </summary>
    public PB_Data_TransactionReply Transact(String hostname, Int32 port, PB_Data_TransactionRequest request, Byte[] request_payload, out Byte[] reply_payload)
    {
        PB_Data_TransactionReply reply = null;

        reply_payload = null;

        try
        {
            using (var tcp_client = new TcpClient(hostname, port))
            {
                using (var stream = tcp_client.GetStream())
                {
                    var writer = new BinaryWriter(stream);
                    var reader = new BinaryReader(stream);

                    SendRequest(request, request_payload, writer);

                    reply = ReceiveReply(out reply_payload, reader);
                }
            }
        }
        catch (Exception)
        {

        }

        return reply;
    }

    private void SendRequest(PB_Data_TransactionRequest request, Byte[] payload, BinaryWriter writer)
    {
        Byte[] request_bytes = null;

        using (var stream = new MemoryStream())
        {
            var out_stream = new Google.Protobuf.CodedOutputStream(stream);

            request.WriteTo(out_stream);
            stream.Capacity = (int)out_stream.Position;
            out_stream.Flush();

            stream.Position = 0;

            request_bytes = stream.ToArray();
        }

        // BinaryWriter writes little-endian. On a little-endian host, swapping with
        // HostToNetworkOrder first puts the length on the wire in big-endian order.
        writer.Write((UInt32)System.Net.IPAddress.HostToNetworkOrder(request_bytes.Length));
        writer.Write(request_bytes);

        // Don't bothing sending the payload and CRC if we're only asking for the next block of payload
        if (request.PayloadLength > 0)
        {
            int count = 1;
            // Splits the payload into blocks; a 40000-byte payload goes out as 16384, 16384 and
            // 7232 bytes.
            for (int bytes_left = payload.Length; bytes_left > 0; bytes_left -= PAYLOAD_BLOCK_SIZE_BYTES)
            {
                var offset = payload.Length - bytes_left;
                var payload_length = (bytes_left > PAYLOAD_BLOCK_SIZE_BYTES ? PAYLOAD_BLOCK_SIZE_BYTES : bytes_left);

                // The CRC covers only the current block.
                var crc = new CRC32();
                crc.Update(payload, offset, payload_length);
                var crc_value = crc.Value;

                writer.Write((UInt32)System.Net.IPAddress.HostToNetworkOrder(payload_length));
                writer.Write((UInt32)System.Net.IPAddress.HostToNetworkOrder(crc_value));
                writer.Write(payload, offset, payload_length);

                count++;
            }
        }
    }

    /// <summary>
    /// Reads the length-prefixed reply header, then, when PayloadLength is positive, reads blocks
    /// until that many bytes are collected.
    /// </summary>
    private PB_Data_TransactionReply ReceiveReply(out Byte[] payload, BinaryReader reader)
    {
        PB_Data_TransactionReply reply = null;
        payload = null;

        int length = System.Net.IPAddress.NetworkToHostOrder((int)reader.ReadUInt32());
        var bytes = reader.ReadBytes(length);

        reply = PB_Data_TransactionReply.Parser.ParseFrom(bytes);

        if (reply.PayloadLength > 0)
        {
            using (var received = new MemoryStream())
            {
                int count = 1;
                int cur_block_off_bytes = 0;
                while (cur_block_off_bytes < reply.PayloadLength)
                {
                    var block_length = System.Net.IPAddress.NetworkToHostOrder((int)reader.ReadUInt32());
                    // A block must be non-empty and fit in what remains. Example: with
                    // PayloadLength 20000 and 16384 already read, a 4000-byte block is rejected
                    // because only 3616 remain.
                    if (block_length <= 0 || block_length > reply.PayloadLength - cur_block_off_bytes)
                        throw new InvalidDataException("Invalid payload block length");

                    var next_block_off_bytes = cur_block_off_bytes + block_length;
                    var bytes_count = reply.PayloadLength;
                    var crc = System.Net.IPAddress.NetworkToHostOrder((int)reader.ReadUInt32());
                    var block_payload = reader.ReadBytes(block_length);
                    // A short read at end of stream throws, and Transact then returns null.
                    if (block_payload.Length != block_length)
                        throw new EndOfStreamException();

                    var crc32 = new CRC32();
                    crc32.Update(block_payload, 0, block_length);
                    var crc32_value = crc32.Value;

                    received.Write(block_payload, 0, block_length);

                    count++;
                    cur_block_off_bytes += block_length;
                }

                payload = received.ToArray();
            }
        }

        return reply;
    }

    /// <summary>
    /// Largest block size used when sending a payload.
    /// </summary>
    static int PAYLOAD_BLOCK_SIZE_BYTES = 16384;

}
