/*
 * Holds one named setting with a level, flags, an RSA key and a cached payload and digest, and
 * converts it to and from XML. Payload and Digest are produced lazily by
 * FileLicenseProvider.EncryptLicenseData when their fields are null. The Description and Level
 * setters clear both fields, so the next read regenerates them. LoadFromXml and ToXml wrap
 * ReadFromXml and WriteXml around strings. Reading fills fields directly from child elements,
 * while writing pulls Payload and Digest through their getters, which can trigger that generation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class SettingEntry
{
    private string _name;
    private string _description;
    private int _level;
    private bool _isEnabled;
    private CryptoContext _kind;
    private bool _isDefault;
    private RSACryptoServiceProvider _signingKey;
    private byte[] _payload;
    private byte[] _digest;

    /// <summary>
    /// Level starts at the same value the Level setter uses as its lower bound, and the key is
    /// taken from KeyStore.xcu.
    /// </summary>
    public SettingEntry()
    {
        _level = ConstantPool.yza(7);
        _isDefault = ConstantPool.yza(2) != 0;
        _signingKey = KeyStore.xcu();
    }

    public string Name
    {
        get => _name;
        set => _name = value;
    }

    public string Description
    {
        get => _description;
        set
        {
            // Only a real change replaces the key and drops the cached payload and digest;
            // assigning the same text keeps all three.
            if (value != _description)
            {
                _description = value;
                _signingKey = KeyStore.xcu();
                _payload = null;
                _digest = null;
            }
        }
    }

    public int Level
    {
        get => _level;
        set
        {
            // Both bounds are inclusive, so values equal to yza(7) or yza(8) are accepted.
            if (value < ConstantPool.yza(7) || value > ConstantPool.yza(8))
            {
                throw new ArgumentOutOfRangeException(StringTable.yyu(11102), StringTable.yyu(11119));
            }

            // Clearing the cache makes the next Payload or Digest read call EncryptLicenseData
            // again.
            if (value != _level)
            {
                _payload = null;
                _digest = null;
                _level = value;
            }
        }
    }

    public CryptoContext Kind
    {
        get => _kind;
        set => _kind = value;
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    public bool IsDefault
    {
        get => _isDefault;
        set => _isDefault = value;
    }

    public int Status
    {
        get
        {
            // The flag maps to one of two constants: yza(9) when not default, yza(10) otherwise.
            if (!_isDefault)
            {
                return ConstantPool.yza(9);
            }

            return ConstantPool.yza(10);
        }
    }

    internal RSACryptoServiceProvider SigningKey => _signingKey;

    internal byte[] Payload
    {
        get
        {
            // EncryptLicenseData is called with this entry, and the field is read afterward; if
            // that call leaves it null, null is returned.
            if (_payload == null)
            {
                FileLicenseProvider.EncryptLicenseData(this);
            }

            return _payload;
        }
        set => _payload = value;
    }

    internal byte[] Digest
    {
        get
        {
            if (_digest == null)
            {
                FileLicenseProvider.EncryptLicenseData(this);
            }

            return _digest;
        }
        set => _digest = value;
    }

    public virtual void LoadFromXml(string xml)
    {
        // The Element context lets the string be parsed as a fragment, and prohibiting DTD
        // processing makes any DOCTYPE throw instead of being processed.
        var reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        reader.DtdProcessing = DtdProcessing.Prohibit;
        ReadFromXml(reader);
        reader.Close();
    }

    public virtual string ToXml(bool includeDescription)
    {
        var stringWriter = new StringWriter();
        var xmlWriter = new XmlTextWriter(stringWriter);
        WriteXml(xmlWriter, includeDescription);
        // Closing the writer flushes it, so the string is read only after this point.
        xmlWriter.Close();
        var result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadFromXml(XmlReader reader)
    {
        // The reader must be positioned on the wrapper element. Each child is dispatched by name
        // and consumed, so the loop stops at the closing tag.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            var elementName = reader.Name;
            if (elementName == StringTable.yyu(11037))
            {
                _name = reader.ReadElementString();
            }
            else if (elementName == StringTable.yyu(11248))
            {
                _description = reader.ReadElementString();
            }
            else if (elementName == StringTable.yyu(11055))
            {
                KeyStore.xcn(_signingKey, reader, StringTable.yyu(11055));
            }
            else if (elementName == StringTable.yyu(11165))
            {
                _payload = KeyStore.xck(reader, StringTable.yyu(11165));
            }
            else if (elementName == StringTable.yyu(10835))
            {
                _digest = KeyStore.xck(reader, StringTable.yyu(10835));
            }
            else if (elementName == StringTable.yyu(11229))
            {
                // Fields are assigned directly here, so the Level range check and the cache
                // clearing in the setters do not run. A non-numeric value throws FormatException.
                _level = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (elementName == StringTable.yyu(10793))
            {
                // bool.Parse accepts True or False in any letter case and throws on anything else.
                _isEnabled = bool.Parse(reader.ReadElementString());
            }
            else if (elementName == StringTable.yyu(10915))
            {
                _kind = Enum.Parse<CryptoContext>(reader.ReadElementString());
            }
            else if (elementName == StringTable.yyu(10926))
            {
                _isDefault = bool.Parse(reader.ReadElementString());
            }
            else
            {
                // Any child with an unrecognized name aborts the read, and that element's name is
                // put into the message.
                var format = StringTable.yyu(11585);
                throw new InvalidOperationException(string.Format(format, reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer, bool includeDescription)
    {
        writer.WriteStartElement(StringTable.yyu(11334));
        writer.WriteElementString(StringTable.yyu(11363), Name);
        if (includeDescription)
        {
            writer.WriteElementString(StringTable.yyu(11375), Description);
        }

        // includeDescription is also passed on to KeyStore.xcm.
        KeyStore.xcm(SigningKey, writer, StringTable.yyu(11391), includeDescription);
        // These getters call EncryptLicenseData when their fields are null, so writing can rebuild
        // the payload and digest before encoding them.
        writer.WriteElementString(StringTable.yyu(11302), Convert.ToBase64String(Payload));
        writer.WriteElementString(StringTable.yyu(11287), Convert.ToBase64String(Digest));
        writer.WriteElementString(StringTable.yyu(11275), Level.ToString(CultureInfo.InvariantCulture));

        // The last three elements are written only when the value is true, non-default and false
        // respectively. When an element is absent, ReadFromXml leaves the matching field
        // unchanged.
        if (IsEnabled)
        {
            writer.WriteElementString(StringTable.yyu(11318), IsEnabled.ToString(CultureInfo.InvariantCulture));
        }

        if (Kind != default)
        {
            writer.WriteElementString(StringTable.yyu(11466), Kind.ToString());
        }

        if (!IsDefault)
        {
            writer.WriteElementString(StringTable.yyu(11481), IsDefault.ToString(CultureInfo.InvariantCulture));
        }

        writer.WriteEndElement();
    }
}
