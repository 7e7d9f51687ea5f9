/*
 * Tests the converter end to end. Each test draws a PNG in its own temporary folder and writes a
 * name list and two templates beside it. It then runs the program's entry point with "-p", "-d",
 * "-h" and "-s" options and reads back grafika.h and grafika.c. The helpers share that folder and
 * reuse file names, so a test can overwrite one input after Argumenty has written it. The console
 * is captured so that usage text and errors can be checked.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

// The converter keeps its state in static fields and the tests redirect the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonoImagesConverter.Tests
{
  public class ProgramTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh random folder, which Dispose
    /// deletes with all its contents.
    /// </summary>
    private readonly string m_katalog = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private static readonly string[] m_szablonNaglowka = { "enum Grafika", "{", "  {{ENUM_GRAFIKI}}", "};" };
    private static readonly string[] m_szablonZrodla = { "dane[] = { {{BINARKA_GRAFIKI}} };" };
    /// <summary>
    /// A 2x2 diagonal image; the tests expect its data to begin 0x02,0x02,0x01,0x02.
    /// </summary>
    private static readonly string[] m_obrazek = { "#.", ".#" };

    public ProgramTests()
    {
      Directory.CreateDirectory(m_katalog);
    }

    public void Dispose()
    {
      Directory.Delete(m_katalog, true);
    }

    /// <summary>
    /// Draws a grey picture with each image framed, the frame's top-left corner at (x, y). In the
    /// rows '#' is black, 'r' differs from the background in red only, anything else is background.
    /// </summary>
    private string Grafika(int szerokosc, int wysokosc, params (int x, int y, string[] wiersze)[] obrazki)
    {
      using (Bitmap bitmapa = new Bitmap(szerokosc, wysokosc))
      {
        for (int x = 0; x < szerokosc; x++)
        {
          for (int y = 0; y < wysokosc; y++)
          {
            bitmapa.SetPixel(x, y, Color.FromArgb(128, 128, 128));
          }
        }
        foreach (var obrazek in obrazki)
        {
          // Width comes from the first row, so every row must be at least that long. The frame
          // adds a pixel on each side, so the picture must reach x+w+1 and y+h+1.
          int w = obrazek.wiersze[0].Length, h = obrazek.wiersze.Length;
          for (int x = 0; x < w + 2; x++)
          {
            for (int y = 0; y < h + 2; y++)
            {
              char c = (x == 0 || y == 0 || x == w + 1 || y == h + 1) ? 'f' : obrazek.wiersze[y - 1][x - 1];
              Color kolor = c == 'f' ? Color.FromArgb(192, 192, 192) : c == '#' ? Color.Black : c == 'r' ? Color.FromArgb(0, 128, 128) : Color.FromArgb(128, 128, 128);
              bitmapa.SetPixel(obrazek.x + x, obrazek.y + y, kolor);
            }
          }
        }
        // The name is fixed, so a second call in one test replaces the first picture.
        string sciezka = Path.Combine(m_katalog, "grafika.png");
        bitmapa.Save(sciezka, ImageFormat.Png);
        return sciezka;
      }
    }

    private string Plik(string nazwa, params string[] linie)
    {
      string sciezka = Path.Combine(m_katalog, nazwa);
      Directory.CreateDirectory(Path.GetDirectoryName(sciezka));
      File.WriteAllLines(sciezka, linie);
      return sciezka;
    }

    /// <summary>
    /// Runs the program in-process with the console swapped for a StringWriter. The finally
    /// restores the real console even when Invoke throws, so later tests do not write into this
    /// writer.
    /// </summary>
    private static string Uruchom(params string[] args)
    {
      TextWriter konsola = Console.Out;
      StringWriter wyjscie = new StringWriter();
      Console.SetOut(wyjscie);
      try
      {
        typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
      }
      finally
      {
        Console.SetOut(konsola);
      }
      return wyjscie.ToString();
    }

    private string[] Argumenty(string grafika, params string[] deskryptor)
    {
      // Options sit in pairs at indexes 0 to 7, which the help test relies on when it cuts the
      // array.
      return new[] { "-p", grafika, "-d", Plik("grafika.txt", deskryptor),
                     "-h", Plik("szablony/grafika.h.tmpl", m_szablonNaglowka),
                     "-s", Plik("szablony/grafika.c.tmpl", m_szablonZrodla) };
    }

    [Fact]
    public void ConvertsFramedImagesIntoTheTemplatesInThePictureFolder()
    {
      // The taller image's frame starts higher, so it is found first although it stands to the right.
      string grafika = Grafika(20, 16,
        (1, 3, new[] { "#.r.#", ".#.#.", "..#.." }),
        (9, 1, new[] { "########", "#.......", "#.......", "#.......", "#.......", "#.......", "#.......", "#.......", "#.......", "########" }));

      Uruchom(Argumenty(grafika, "IMG_WYSOKI", "IMG_NISKI"));

      // The value 18 is the byte offset of the second image. The tall image takes 18 bytes, and
      // the next two, 0x05,0x03, are the small image's width and height, just as 0x08,0x0A open
      // the tall one.
      Assert.Equal(new[] { "enum Grafika", "{", "  IMG_WYSOKI = 0,", "  IMG_NISKI = 18,", "};" },
                   File.ReadAllLines(Path.Combine(m_katalog, "grafika.h")));
      // The continuation is indented 11 spaces, the length of "dane[] = { ".
      Assert.Equal(new[] {
          "dane[] = { 0x08,0x0A,0xFF,0x03,0x01,0x02,0x01,0x02,0x01,0x02,0x01,0x02,0x01,0x02,0x01,0x02,0x01,0x02,0x05,0x03,",
          "           0x01,0x02,0x04,0x02,0x01, };" },
        File.ReadAllLines(Path.Combine(m_katalog, "grafika.c")));
    }

    [Fact]
    public void WritesIntoTheOutputFolderCreatingItsParents()
    {
      string wyjscie = Path.Combine(m_katalog, "wynik", "eeprom");
      string[] args = Argumenty(Grafika(6, 6, (1, 1, m_obrazek)), "IMG");

      Uruchom(args.Concat(new[] { "-o", wyjscie }).ToArray());

      Assert.Contains("IMG = 0,", File.ReadAllText(Path.Combine(wyjscie, "grafika.h")));
      Assert.Contains("0x02,0x02,0x01,0x02,", File.ReadAllText(Path.Combine(wyjscie, "grafika.c")));
      Assert.False(File.Exists(Path.Combine(m_katalog, "grafika.h")));
    }

    [Theory]
    [InlineData(8, "-help")]
    [InlineData(6, "-s")]
    public void PrintsUsageAndWritesNothingForHelpOrAMissingOption(int zachowane, string ostatni)
    {
      // "-help" follows all four options; "-s" comes last with no value, so the source is missing.
      string[] args = Argumenty(Grafika(6, 6, (1, 1, m_obrazek)), "IMG");
      // With 8, all four options are kept and "-help" is added at index 8. With 6, the array ends
      // with a bare "-s".
      Array.Resize(ref args, zachowane + 1);
      args[zachowane] = ostatni;

      Assert.Contains("Uzywanie:", Uruchom(args));
      // The "grafika.?" pattern matches the outputs but not grafika.txt or grafika.png.
      Assert.Empty(Directory.GetFiles(m_katalog, "grafika.?"));
    }

    [Fact]
    public void ReportsConversionErrorsAndStillWritesTheFiles()
    {
      // There are two names for a picture with one framed image.
      string[] args = Argumenty(Grafika(6, 6, (1, 1, m_obrazek)), "IMG", "IMG_BEZ_RAMKI");
      Assert.Contains("ArgumentOutOfRangeException", Uruchom(args));
      Assert.Contains("  IMG = 0,", File.ReadAllLines(Path.Combine(m_katalog, "grafika.h")));

      // Index 1 is the "-p" value. The missing picture is in the same folder, so the header there
      // is overwritten, this time without entries.
      args[1] = Path.Combine(m_katalog, "brak.png");
      Assert.Contains("FileNotFoundException", Uruchom(args));
      Assert.DoesNotContain(" = ", File.ReadAllText(Path.Combine(m_katalog, "grafika.h")));
    }

    [Fact]
    public void StopsTheTemplateAtAMissingClosingBrace()
    {
      string[] args = Argumenty(Grafika(6, 6, (1, 1, m_obrazek)), "IMG");
      Plik("szablony/grafika.h.tmpl", "enum Grafika", "{ {{ENUM_GRAFIKI", "};");

      Assert.Contains("Error: Brakujace nawiasy koncowe", Uruchom(args));
      // Only the lines before the faulty one are written.
      Assert.Equal(new[] { "enum Grafika" }, File.ReadAllLines(Path.Combine(m_katalog, "grafika.h")));
    }
  }
}
