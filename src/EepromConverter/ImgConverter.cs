/*
 * Converts a bitmap of rectangles outlined in a light-grey frame colour into packed monochrome
 * bytes appended to DataBlock. It scans the image row by row for frame top-left corners, measures
 * each frame, and pairs the frames, in the order found, with the lines of a descriptor text file,
 * one name per line. For each pair it records "name = offset" in ImgEnumsList and writes width,
 * height and column-packed pixel bits. Convert is the entry point: it resets the frame list, opens
 * the image and descriptor, runs the conversion, closes both, and reports failure through
 * ConvertError.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace EepromConverter
{
  /// <summary>
  /// Interior rectangle of one frame, with inclusive corners, plus the descriptor line that names
  /// it.
  /// </summary>
  public class CFrame
  {
    public int m_x1;
    public int m_y1;
    public int m_x2;
    public int m_y2;
    public string m_label;
  }

  static class ImgConverter
  {
    private static Bitmap m_img = null;
    private static System.IO.StreamReader m_streamReader = null;
    private static List<CFrame> m_frameList = null;

    private static List<string> m_imgEnums = new List<string>();
    public static List<string> ImgEnumsList { get { return m_imgEnums; } }

    private static Color m_kolorTla = Color.FromArgb(128, 128, 128);
    private static Color m_kolorRamki = Color.FromArgb(192, 192, 192);

    private static bool m_convertError = false;

    public static bool ConvertError()
    {
      return m_convertError;
    }

    private static bool colorsEqual(Color c1, Color c2)
    {
      return (c1.R == c2.R) && (c1.G == c2.G) && (c1.B == c2.B);
    }

    /// <summary>
    /// A corner is a frame-colour pixel whose right and lower neighbours are also frame colour. The
    /// last column and row are rejected first so that the neighbour reads stay inside the image.
    /// </summary>
    private static bool detectFrameCorner(int x, int y)
    {
      if(x == (m_img.Width-1) || y == (m_img.Height-1))
      {
        return false;
      }
      Color pixel = m_img.GetPixel(x, y);
      Color pixelPoPrawej = m_img.GetPixel(x + 1, y);
      Color pixelPonizej = m_img.GetPixel(x, y + 1);
      if (colorsEqual(pixel, m_kolorRamki) &&
          colorsEqual(pixelPoPrawej, m_kolorRamki) &&
          colorsEqual(pixelPonizej, m_kolorRamki))
      {
        //znaleziono lewy gorny rogi ramki
        return true;
      }
      return false;
    }

    /// <summary>
    /// Walks right along row y1 to the first non-frame pixel, then down the last frame column x-1
    /// to the first non-frame pixel, and strips a one-pixel border. Example: corner (10,5), frame
    /// pixels at x 10..19 and, in column 19, y 5..14: x stops at 20, y at 15, giving interior
    /// (11,6)-(18,13), which is 8×8.
    /// </summary>
    private static CFrame createFrame(int x1, int y1)
    {
      Color kolor;
      int x = 0, y = 0;
      bool znalezionaRamka = false;
      for (x = x1; x < m_img.Width; x++)
      {
        kolor = m_img.GetPixel(x, y1);
        if(!colorsEqual( kolor, m_kolorRamki))
        {
          znalezionaRamka = true;
          break;
        }
      }
      if (znalezionaRamka || x == m_img.Width)
      {
        for(y = y1; y < m_img.Height; y++)
        {
          kolor = m_img.GetPixel(x-1, y);
          if(!colorsEqual( kolor, m_kolorRamki))
          {
            znalezionaRamka = true;
            break;
          }
        }
      }
      CFrame nowaRamka = new CFrame();
      nowaRamka.m_x1 = x1+1;
      nowaRamka.m_y1 = y1+1;
      nowaRamka.m_x2 = x-2;
      nowaRamka.m_y2 = y-2;
      return nowaRamka;
    }

    /// <summary>
    /// Rows are scanned top to bottom and each row left to right, so m_frameList holds frames in
    /// that order. Descriptor lines are matched to frames in the same order.
    /// </summary>
    private static void findFrames()
    {
      CFrame frame;
      for (int y=0; y < m_img.Height; y++)
      {
        for(int x=0; x < m_img.Width; x++)
        {
          if (detectFrameCorner(x, y))
          {
            frame = createFrame(x, y);
            m_frameList.Add(frame);
          }
        }
      }
    }

    /// <summary>
    /// Writes the width and height bytes, then each column from left to right as bytes of 8
    /// vertical pixels, with the top pixel in bit 0. A partial group is flushed at the end of each
    /// column. Example: a 10-pixel-tall column gives 2 bytes, the second holding rows 9 and 10 in
    /// bits 0 and 1. The byte casts keep only the low 8 bits of each dimension.
    /// </summary>
    private static void AppendImg(string imgID, int iX1, int iY1, int iX2, int iY2)
    {
      Color pixel;
      byte data = 0x00;
      int x, y;
      byte d = 0x00;
      int iCounter = 0;
      int szerokoscObrazka = iX2 - iX1 + 1;
      int wysokoscObrazka = iY2 - iY1 + 1;

      // The offset is taken before the header bytes are written, so the entry points at this
      // image's width byte.
      m_imgEnums.Add(imgID + " = " + DataBlock.getAddress());
      DataBlock.writeByte((byte)szerokoscObrazka);
      DataBlock.writeByte((byte)wysokoscObrazka);
      for(x = iX1; x <= iX2; x++)
      {
        data = 0x00;
        d = 0x01;
        iCounter = 0;
        for(y=iY1; y <= iY2; y++)
        {
          pixel = m_img.GetPixel(x, y);
          // A bit is set only when R, G and B each differ from the background grey.
          if (pixel.R != m_kolorTla.R && pixel.G != m_kolorTla.G && pixel.B != m_kolorTla.B)
          {
            data |= d;
          }
          iCounter++;
          d <<=1;
          if (iCounter==8)
          {
            DataBlock.writeByte(data);
            data = 0x00;
            d = 0x01;
            iCounter = 0;
          }
        }
        if(iCounter > 0)
        {
          DataBlock.writeByte(data);
        }
      }
    }

    public static void ConvertToBinaryMap()
    {
      string txt = null;
      int offset = 0;
      findFrames();
      // Each descriptor line, empty ones included, names the next frame. A line beyond the last
      // frame makes the list index throw, which Convert catches. Frames left over after the last
      // line are not converted.
      while((txt = m_streamReader.ReadLine()) != null)
      {
        m_frameList[offset].m_label = txt;
        AppendImg(txt, m_frameList[offset].m_x1,
                       m_frameList[offset].m_y1,
                       m_frameList[offset].m_x2,
                       m_frameList[offset].m_y2);
        offset++;
      }
    }

    /// <summary>
    /// Clears ImgEnumsList but not DataBlock, so the caller must clear DataBlock first or the new
    /// images are appended after older data.
    /// </summary>
    public static void Convert(string sPlikGrafiki, string sPlikDeskryptora)
    {
      m_imgEnums.Clear();
      m_frameList = new List<CFrame>();
      m_convertError = false;
      try
      {
        try
        {
          m_img = (Bitmap)Bitmap.FromFile(sPlikGrafiki);
        }
        catch(System.IO.FileNotFoundException exc)
        {
          Console.WriteLine(exc.ToString());
          m_convertError = true;
          // The early return still passes through the finally block below.
          return;
        }
        // A missing descriptor file or any other failure is caught by the outer handler and sets
        // the error flag.
        m_streamReader = System.IO.File.OpenText(sPlikDeskryptora);
        ConvertToBinaryMap();
      }
      catch (Exception exc)
      {
        Console.WriteLine(exc.ToString());
        m_convertError = true;
      }
      finally
      {
        if (m_streamReader != null)
        {
          m_streamReader.Close();
        }
        if (m_img != null)
        {
          m_img.Dispose();
        }
      }

      return;
    }
  }
}
