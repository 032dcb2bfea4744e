/*
 * Defines a binary wire format for network messages. Every message starts with one byte holding
 * its TimbermanNetworkMessage kind, followed by the fields that each subclass's Write override
 * appends. ToBytes serializes through the virtual Write chain. ReadMessage rebuilds a message by
 * calling the subclass's BinaryReader constructor, which reads the kind byte through the base
 * constructor and then its own fields. Every subclass must read its fields in exactly the order
 * its Write emits them.
 */
using System;
public class BaseServerMessage
{
    protected TimbermanNetworkMessage message;
    public BaseServerMessage(TimbermanNetworkMessage msg) { this.message = msg; }
    /// <summary>
    /// Consumes the first byte of the stream, so subclass reader constructors start positioned at
    /// their own fields. The byte is cast to the enum without any range check.
    /// </summary>
    public BaseServerMessage(System.IO.BinaryReader reader) { this.message = (TimbermanNetworkMessage)reader.ReadByte(); }
    public TimbermanNetworkMessage GetMessageType() { return message; }

    public virtual void Write(System.IO.BinaryWriter writer)
    {
        writer.Write((byte)this.message);
    }

    /// <summary>
    /// The writer is disposed before ToArray so its buffered bytes reach the MemoryStream; ToArray
    /// still works after the stream is closed.
    /// </summary>
    public byte[] ToBytes()
    {
        byte[] bytes = null;
        using (var memoryStream = new System.IO.MemoryStream())
        {
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(memoryStream))
            {
                this.Write(writer);
            }
            bytes = memoryStream.ToArray();
        }
        return bytes;
    }

    /// <summary>
    /// CreateInstance looks up a public constructor taking a BinaryReader, so every subclass read
    /// this way needs one. The kind byte is not compared with T, so the caller must already know
    /// which subclass the buffer holds.
    /// </summary>
    public static T ReadMessage<T>(byte[] buffer) where T : BaseServerMessage
    {
        T obj = default(T);
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(new System.IO.MemoryStream(buffer)))
        {
            obj = (T)System.Activator.CreateInstance(typeof(T), args: reader);
        }
        return obj;
    }
}

public class PlayerUpdateMessage : BaseServerMessage
{
    public byte[] direction;
    public byte[] strength;

    public PlayerUpdateMessage() : base(TimbermanNetworkMessage.PlayerUpdate)
    {
        direction = new byte[0];
        strength = new byte[0];
    }
    public PlayerUpdateMessage(byte[] dirs, byte[] strs) : base(TimbermanNetworkMessage.PlayerUpdate)
    {
        direction = dirs;
        strength = strs;
    }
    /// <summary>
    /// Each array is prefixed by a one-byte length, so arrays must stay at 255 entries or fewer.
    /// Layout: kind, direction length, directions, strength length, strengths; three of each gives
    /// 1+1+3+1+3 = 9 bytes.
    /// </summary>
    public PlayerUpdateMessage(System.IO.BinaryReader reader) : base(reader)
    {
        var size = reader.ReadByte();
        direction = reader.ReadBytes(size);
        size = reader.ReadByte();
        strength = reader.ReadBytes(size);
    }

    public override void Write(System.IO.BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write((byte)direction.Length);
        writer.Write(direction);
        writer.Write((byte)strength.Length);
        writer.Write(strength);
    }
}

public class PlayerDiedMessage : BaseServerMessage
{
    public byte[] direction;
    public byte[] strength;
    public ulong steamID;
    public TimbermanDeadType deadType;

    public PlayerDiedMessage(byte[] dirs, byte[] strs, ulong steamID, TimbermanDeadType deadType) : base(TimbermanNetworkMessage.PlayerDead)
    {
        this.steamID = steamID;
        this.deadType = deadType;
        direction = dirs;
        strength = strs;
    }
    /// <summary>
    /// After the kind byte come an 8-byte ID and a 1-byte dead type, then the same two
    /// length-prefixed arrays as PlayerUpdateMessage; Write must keep this order.
    /// </summary>
    public PlayerDiedMessage(System.IO.BinaryReader reader) : base(reader)
    {
        this.steamID = reader.ReadUInt64();
        this.deadType = (TimbermanDeadType)reader.ReadByte();
        var size = reader.ReadByte();
        direction = reader.ReadBytes(size);
        size = reader.ReadByte();
        strength = reader.ReadBytes(size);
    }

    public override void Write(System.IO.BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write(this.steamID);
        writer.Write((byte)this.deadType);
        writer.Write((byte)direction.Length);
        writer.Write(direction);
        writer.Write((byte)strength.Length);
        writer.Write(strength);
    }
}

public class VoiceChatDataMessage : BaseServerMessage
{
    public byte[] voiceChatData;
    public Steamworks.CSteamID clientID;
    public uint bytesWritten;
    /// <summary>
    /// An empty message writes the kind byte, an 8-byte zero ID and a 4-byte zero count, giving 13
    /// bytes.
    /// </summary>
    public VoiceChatDataMessage() : base(TimbermanNetworkMessage.VoiceChatData)
    {
        bytesWritten = 0;
        voiceChatData = new byte[0];
        clientID = new Steamworks.CSteamID(0);
    }
    public VoiceChatDataMessage(Steamworks.CSteamID clientID, byte[] data, uint bytesWritten) : base(TimbermanNetworkMessage.VoiceChatData)
    {
        this.clientID = clientID;
        voiceChatData = data;
        this.bytesWritten = bytesWritten;
    }
    /// <summary>
    /// bytesWritten is a 4-byte count, so voice payloads are not held to 255 bytes. Only the first
    /// bytesWritten bytes of voiceChatData are written, so the array may be longer than the data.
    /// BinaryWriter throws if the count exceeds the array length.
    /// </summary>
    public VoiceChatDataMessage(System.IO.BinaryReader reader) : base(reader)
    {
        clientID = new Steamworks.CSteamID(reader.ReadUInt64());
        bytesWritten = reader.ReadUInt32();
        voiceChatData = reader.ReadBytes((int)bytesWritten);
    }

    public override void Write(System.IO.BinaryWriter writer)
    {
        base.Write(writer);
        writer.Write(clientID.m_SteamID);
        writer.Write(bytesWritten);
        writer.Write(voiceChatData, 0, (int)bytesWritten);
    }
}
