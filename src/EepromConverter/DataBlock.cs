/*
 * Holds one shared, fixed-size byte buffer that callers fill in order through a write cursor.
 * Clearing resets the cursor and the count and zeroes the whole buffer, so each run starts from
 * offset 0.
 */
namespace EepromConverter
{
  class DataBlock
  {
    private const int m_dataArrayMaxSize = 100000;
    private static byte[] m_dataArray = new byte[m_dataArrayMaxSize];
    private static int m_address = 0;
    private static int m_arrayItemsCount = 0;
    public static byte[] DataArray { get { return m_dataArray; } }
    public static int ArrayItemsCount { get { return m_arrayItemsCount; } }

    public static int getAddress()
    {
      return m_address;
    }

    public static void clearDataBlock()
    {
      m_address = 0;
      m_arrayItemsCount = 0;
      for(int i=0; i<m_dataArrayMaxSize;i++)
      {
        m_dataArray[i] = 0x00;
      }
    }

    public static void writeByte( byte data )
    {
      m_dataArray[m_address] = data;
      // At the last index (99999) the cursor stops advancing, so later writes overwrite that final
      // byte and the count stays at 99999.
      if(m_address < (m_dataArrayMaxSize-1))
      {
        m_address++;
        m_arrayItemsCount++;
      }
    }

  }
}
