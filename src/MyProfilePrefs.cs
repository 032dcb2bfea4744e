/*
 * Keeps typed settings (int, float, string, ulong) in four static dictionaries and persists them
 * to one slot file through Platform.Current. Initialize must run before any Get or Set call,
 * because it creates the dictionaries and then loads the file if it exists. Save writes each entry
 * as key, type name and value, encrypts the bytes with a key and IV derived from a fixed password,
 * and prepends a five-byte header. Load checks for that header to decide whether to decrypt, then
 * replays the entries through the Set methods. Getters insert their default for a missing key, so
 * reading a key also adds it to the next save.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

public class MyProfilePrefs 
{
    /// <summary>
    /// Written as the fifth header byte. Load copies it into saveVersion, but nothing here branches
    /// on it.
    /// </summary>
    public const byte VERSION = 0x01;

    enum ValueType
    {
        INT = 0,
        FLOAT = 1,
        STRING = 2,
        ULONG = 3,
    }
    private static Dictionary<string,int> intDictionary;
    private static Dictionary<string,ulong> ulongDictionary;   
    private static Dictionary<string,float> floatDictionary;
    private static Dictionary<string,string> stringDictionary;  

    public MyProfilePrefs()
    {
    }

    private static string slotName = "slot1.save";
    /// <summary>
    /// Reset to 0 on each Load, and left at 0 when the file lacks the encrypted header.
    /// </summary>
    public static byte saveVersion = 0x00;

    /// <summary>
    /// One shared instance. GetKey overwrites its Key and IV before each encrypt or decrypt, so
    /// Save and Load use the same derived values. RijndaelManaged defaults to CBC mode with PKCS7
    /// padding.
    /// </summary>
    private static System.Security.Cryptography.SymmetricAlgorithm _algorithm = new System.Security.Cryptography.RijndaelManaged();


    /// <summary>
    /// Calling this again discards every in-memory value before reloading.
    /// </summary>
    public static void Initialize()
    {
        LoadDefaults();

        if (!Platform.Current.IsFileExists(slotName))
        {
            Debug.Log("MyProfilePrefs -> Save not found!");
            return;
        }

        Load();
    }
    private static void LoadDefaults()
    {
        intDictionary = new Dictionary<string,int>();
        floatDictionary = new Dictionary<string,float>();
        stringDictionary = new Dictionary<string,string>();
        ulongDictionary = new Dictionary<string, ulong>();
    }

    /// <summary>
    /// File layout is FF 00 FF 00, then VERSION, then the ciphertext. For example, 20 plaintext
    /// bytes pad to 32 bytes with a 16-byte block, giving a 37-byte file.
    /// </summary>
    public static void Save()
    {
        MemoryStream memoryStream = new MemoryStream();
        if (memoryStream == null)
        {
            Debug.LogError("MyProfilePrefs.Save -> Steam is null!");
            return;
        }

        BinaryWriter writer = new BinaryWriter(memoryStream);
        if (writer == null)
        {
            Debug.LogError("MyProfilePrefs.Save -> Writer is null!");
            memoryStream.Close();
            return;
        }
        // Save(writer) closes the writer and the stream under it; MemoryStream.ToArray still
        // returns the contents afterwards.
        Save(writer);
        byte[] buffer = memoryStream.ToArray();
        GetKey("<SAVE_ENCRYPTION_PASSWORD>");
        System.Security.Cryptography.ICryptoTransform encryptor = _algorithm.CreateEncryptor();
        byte[] encrypted = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
        byte[] data = new byte[encrypted.Length + 5];
        data[0] = 0xFF;
        data[1] = 0x00;
        data[2] = 0xFF;
        data[3] = 0x00;
        data[4] = VERSION;
        Buffer.BlockCopy(encrypted, 0, data, 5, encrypted.Length);
        Platform.Current.WriteFile(slotName, data);
    }

    /// <summary>
    /// Entries are grouped by type, in dictionary enumeration order within each group. The type is
    /// written as its enum name (for example "INT"), not its number, and Load parses it back by
    /// name.
    /// </summary>
    private static void Save(System.IO.BinaryWriter writer)
    {
        foreach (KeyValuePair<string,int> pair in intDictionary)
        {
            writer.Write(pair.Key);
            writer.Write(ValueType.INT.ToString());
            writer.Write(pair.Value);
        }
        foreach (KeyValuePair<string,float> pair in floatDictionary)
        {
            writer.Write(pair.Key);
            writer.Write(ValueType.FLOAT.ToString());
            writer.Write(pair.Value);
        }
        foreach (KeyValuePair<string,string> pair in stringDictionary)
        {
            writer.Write(pair.Key);
            writer.Write(ValueType.STRING.ToString());
            writer.Write(pair.Value);
        }
        foreach (KeyValuePair<string,ulong> pair in ulongDictionary)
        {
            writer.Write(pair.Key);
            writer.Write(ValueType.ULONG.ToString());
            writer.Write(pair.Value);
        }
        writer.Close();
    }

    /// <summary>
    /// The salt is the first eight or fewer ASCII bytes of the password, zero-padded when the
    /// password is shorter. Rfc2898DeriveBytes is deterministic for a given password and salt, so
    /// every call yields the same key. Key bytes are drawn first and IV bytes next from one stream:
    /// 32 then 16 bytes at the default 256-bit key and 128-bit block.
    /// </summary>
    private static void GetKey(string password)
    {
        byte[] salt = new byte[8];
        byte[] temp = System.Text.ASCIIEncoding.ASCII.GetBytes(password);
        int maxIndex = Math.Min(temp.Length, salt.Length);
        for (int i = 0; i < maxIndex; i++)
        {
            salt[i] = temp[i];
        }
        System.Security.Cryptography.Rfc2898DeriveBytes keyGenerator = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt);
        _algorithm.Key = keyGenerator.GetBytes(_algorithm.KeySize / 8);
        _algorithm.IV = keyGenerator.GetBytes(_algorithm.BlockSize / 8);
    }

    /// <summary>
    /// With the startover launch option set, the file is not read and the dictionaries keep
    /// whatever they already hold.
    /// </summary>
    public static void Load()
    {
        if (LaunchOptions.Instance.startover)
        {
            return;
        }

        try
        {
            byte[] data;
            bool success = Platform.Current.ReadFile(slotName, out data);

            // A failed read only logs a warning; what follows then depends on what ReadFile left
            // in data.
            if (!success)
            {
                Debug.LogWarning("Error while reading save game.");
            }
            bool isEncrypted = false;

            saveVersion = 0x00;
            // A file of four bytes or fewer, or one without the FF 00 FF 00 marker, is read as a
            // plain, unencrypted entry stream.
            if (data.Length > 4)
            {
                int i = 0;
                isEncrypted = (data[i] == 0xFF && data[i + 1] == 0x00 && data[i + 2] == 0xFF && data[i + 3] == 0x00);
                if (isEncrypted)
                {
                    saveVersion = data[i + 4];
                }
            }

            if (isEncrypted)
            {
                GetKey("<SAVE_ENCRYPTION_PASSWORD>");
                System.Security.Cryptography.ICryptoTransform decryptor = _algorithm.CreateDecryptor();
                // Decrypts from offset 5 to skip the header. A wrong key or damaged data makes
                // TransformFinalBlock throw into the catch below, so no entries are loaded.
                data = decryptor.TransformFinalBlock(data, 5, data.Length - 5);
            }

            MemoryStream memoryStream = new MemoryStream(data);
            if (memoryStream == null)
            {
                Debug.LogError("MyProfilePrefs.Load -> Steam is null!");
                return;
            }

            BinaryReader reader = new BinaryReader(memoryStream);
            if (reader == null)
            {
                Debug.LogError("MyProfilePrefs.Load -> Reader is null!");
                memoryStream.Close();
                return;
            }
            // An exception during parsing lands in the catch below, but entries already applied
            // through Set stay in memory.
            Load(reader);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return;
        }
        // Reached only when loading finished without an exception.
        if (Platform.Current.AllowDebug)
        {
            Debug.Log("MyProfilePrefs.Load -> Success!");
            if (intDictionary.Count > 0)
                Debug.Log("Found [INT] keys: " + intDictionary.Count);
            if (floatDictionary.Count > 0)
                Debug.Log("Found [FLOAT] keys: " + floatDictionary.Count);
            if (stringDictionary.Count > 0)
                Debug.Log("Found [STRING] keys: " + stringDictionary.Count);
            if (ulongDictionary.Count > 0)
                Debug.Log("Found [ULONG] keys: " + ulongDictionary.Count);
        }
    }

    /// <summary>
    /// Reads until PeekChar reports the end of the stream. Enum.Parse ignores case and throws on an
    /// unknown type name, which ends the load at that entry. A duplicate key simply overwrites the
    /// earlier value through Set.
    /// </summary>
    private static void Load(System.IO.BinaryReader reader)
    {
        while (reader.PeekChar() != -1)
        {
            string key = reader.ReadString();
            ValueType type = (ValueType)Enum.Parse(typeof(ValueType), reader.ReadString(),true );
            switch (type)
            {
            case ValueType.INT:
                SetInt(key, reader.ReadInt32());
                break;
            case ValueType.FLOAT:
                SetFloat(key, reader.ReadSingle());
                break;
            case ValueType.STRING:
                SetString(key, reader.ReadString());
                break;
            case ValueType.ULONG:
                SetULong(key, reader.ReadUInt64());
                break;
            }
        }
        reader.Close();
    }

    /// <summary>
    /// Adds the key or overwrites its value. Each type has its own dictionary, so one key can hold
    /// an int and a string at the same time.
    /// </summary>
    public static void SetInt(string key, int value)
    {
        if (intDictionary.ContainsKey(key))
            intDictionary[key] = value;
        else
            intDictionary.Add(key, value);
    }

    /// <summary>
    /// A missing key is stored with defaultValue, so the first default wins. For example,
    /// GetInt("A", 5) followed by GetInt("A", 7) returns 5 both times, and "A" is saved as 5.
    /// </summary>
    public static int GetInt(string key, int defaultValue = 0)
    {
        int returnValue = defaultValue;
        if (intDictionary.ContainsKey(key))
        {
            returnValue = intDictionary[key];
        }
        else
        {
            intDictionary.Add(key, defaultValue);
        }
        
        return returnValue;
    }
    public static void SetULong(string key, ulong value)
    {
        if (ulongDictionary.ContainsKey(key))
            ulongDictionary[key] = value;
        else
            ulongDictionary.Add(key, value);
    }

    /// <summary>
    /// Follows the same lookup-or-insert-default rule as GetInt.
    /// </summary>
    public static ulong GetULong(string key, ulong defaultValue = 0)
    {
        ulong returnValue = defaultValue;
        if (ulongDictionary.ContainsKey(key))
        {
            returnValue = ulongDictionary[key];
        }
        else
        {
            ulongDictionary.Add(key, defaultValue);
        }

        return returnValue;
    }

    public static void SetFloat(string key, float value)
    {
        if (floatDictionary.ContainsKey(key))
            floatDictionary[key] = value;
        else
            floatDictionary.Add(key, value);
    }

    /// <summary>
    /// Follows the same lookup-or-insert-default rule as GetInt.
    /// </summary>
    public static float GetFloat(string key, float defaultValue = 0.0f)
    {
        float returnValue = defaultValue;
        if (floatDictionary.ContainsKey(key))
        {
            returnValue = floatDictionary[key];
        }
        else
        {
            floatDictionary.Add(key, defaultValue);
        }

        return returnValue;
    }

    public static void SetString(string key, string value)
    {
        if (stringDictionary.ContainsKey(key))
            stringDictionary[key] = value;
        else
            stringDictionary.Add(key, value);
    }

    /// <summary>
    /// Follows the same rule; with no default given, a missing key is stored and saved as "".
    /// </summary>
    public static string GetString(string key, string defaultValue = "")
    {
        string returnValue = defaultValue;
        if (stringDictionary.ContainsKey(key))
        {
            returnValue = stringDictionary[key];
        }
        else
        {
            stringDictionary.Add(key, defaultValue);
        }

        return returnValue;
    }
}
