// Stand-in for the game's network package: values are written to bytes in order and read back
// in the same order.
using System.IO;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    // What a receiver gets of a sent value: a package is copied and read from its start.
    internal static object Received(object value)
    {
        if (value is not ZPackage sent)
        {
            return value;
        }
        ZPackage package = new ZPackage();
        package.m_writer.Write(sent.m_stream.ToArray());
        package.m_stream.Position = 0;
        return package;
    }

    public void Write(string data)
    {
        m_writer.Write(data);
    }

    public void Write(bool data)
    {
        m_writer.Write(data);
    }

    public string ReadString()
    {
        return m_reader.ReadString();
    }

    public bool ReadBool()
    {
        return m_reader.ReadBoolean();
    }

    public int Size()
    {
        return (int)m_stream.Length;
    }
}
