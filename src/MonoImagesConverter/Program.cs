/*
 * Command-line tool that converts a framed image and its descriptor into bytes, then expands
 * header and source templates with the generated enum entries and byte array. Konwertuj must run
 * before SaveFiles, because template expansion reads the static state left in ImgConverter and
 * DataBlock. Templates are copied line by line, and a {{NAME}} placeholder is replaced with
 * ENUM_GRAFIKI or BINARKA_GRAFIKI content. Each output file takes its template's name with the
 * last extension removed and goes to the output directory, which defaults to the image's
 * directory.
 */
using System;
using System.Text;
using System.IO;

using EepromConverter;

namespace MonoImagesConverter
{
  class Program
  {
    /// <summary>
    /// Creates missing ancestors first through recursion, then this directory. Refresh is needed
    /// because DirectoryInfo caches Exists, and callers further up the recursion check it again.
    /// </summary>
    public static void CreateDirectory(DirectoryInfo dirInfo)
    {
      if ((dirInfo.Parent != null) && (!dirInfo.Exists))
      {
        CreateDirectory(dirInfo.Parent);
      }

      if (!dirInfo.Exists)
      {
        dirInfo.Create();
        dirInfo.Refresh();
      }
    }

    /// <summary>
    /// Every message from Program goes through m_consoleHelper, which implements this interface.
    /// </summary>
    public interface IConsoleHelper
    {
      void WriteLine( string text );
      void PrintUsage();
    }

    public class ConsoleHelper : IConsoleHelper
    {
      public ConsoleHelper()
      {
      }

      public void WriteLine(string text)
      {
        Console.WriteLine(text);
      }

      public void PrintUsage()
      {
        Console.WriteLine();
        Console.WriteLine("Uzywanie: NapisyClassMaker [opcje]");
        Console.WriteLine("Opcje:");
        Console.WriteLine("  -p <file path>".PadRight(20) + "Sciezka pliku z grafiką (Wymagane)");
        Console.WriteLine("  -d <file path>".PadRight(20) + "Sciezka deskryptora pliku z grafiką (Wymagane)");
        Console.WriteLine("  -h <file path>".PadRight(20) + "Sciezka szablonu pliku naglowkowego (Wymagane)");
        Console.WriteLine("  -s <file path>".PadRight(20) + "Sciezka szablonu pliku zrodlowego (Wymagane)");
        Console.WriteLine("  -o <dir path>".PadRight(20) + "Sciezka do katalogu wyjściowego");
        Console.WriteLine("  -h".PadRight(20) + "Uruchamia ponizsza pomoc");
        Console.WriteLine();
        Console.WriteLine("version: 1.0.0");
      }
    }

    private static IConsoleHelper m_consoleHelper = new ConsoleHelper();

    /// <summary>
    /// Paths are resolved to full paths against the current directory. DataBlock is cleared because
    /// the converter appends at the current cursor. Returns true when ImgConverter reported no
    /// error.
    /// </summary>
    public static bool Konwertuj(string sciezkaDoGrafiki, string sciezkaDeskryptora)
    {
      FileInfo fsUchwyt = new FileInfo(sciezkaDoGrafiki);
      sciezkaDoGrafiki = fsUchwyt.FullName;

      fsUchwyt = new FileInfo(sciezkaDeskryptora);
      sciezkaDeskryptora = fsUchwyt.FullName;

      DataBlock.clearDataBlock();

      ImgConverter.Convert(sciezkaDoGrafiki, sciezkaDeskryptora);
      return !ImgConverter.ConvertError();
    }

    /// <summary>
    /// With no -o value, output goes next to the image file. The directory and any missing parents
    /// are created before both templates are written.
    /// </summary>
    public static void SaveFiles(string sciezkaDoGrafiki, string sciezkaPlikuNaglowkowego, string sciezkaPlikuZrodlowego, string katalogWyjsciowy)
    {
      FileInfo fsUchwyt = new FileInfo(sciezkaDoGrafiki);
      sciezkaDoGrafiki = fsUchwyt.FullName;
      if(string.IsNullOrEmpty(katalogWyjsciowy))
      {
        katalogWyjsciowy = fsUchwyt.DirectoryName;
      }


      fsUchwyt = new FileInfo(sciezkaPlikuNaglowkowego);
      sciezkaPlikuNaglowkowego = fsUchwyt.FullName;

      fsUchwyt = new FileInfo(sciezkaPlikuZrodlowego);
      sciezkaPlikuZrodlowego = fsUchwyt.FullName;

      DirectoryInfo dirInfo = new DirectoryInfo(katalogWyjsciowy);
      CreateDirectory(dirInfo);
      MakeHeaderFromTemplate(sciezkaPlikuNaglowkowego, katalogWyjsciowy);
      MakeSourceFromTemplate(sciezkaPlikuZrodlowego, katalogWyjsciowy);
    }

    /// <summary>
    /// Appends nothing for an unknown placeholder name. iIndent is the placeholder's column. The
    /// text before the placeholder already indents the first line, so only the later lines get
    /// iIndent spaces.
    /// </summary>
    public static void InsertPartsToFileContent(string sParName, int iIndent, ref StringBuilder sBuilder)
    {
      if(sParName.Equals("ENUM_GRAFIKI", StringComparison.InvariantCultureIgnoreCase))
      {
        string sIndent = string.Empty;
        // Example: entries "LOGO = 0" and "ICON = 34" at column 4 give "LOGO = 0," then a new line
        // with 4 spaces and "ICON = 34,". No newline follows the last entry; the rest of the
        // template line comes after it.
        for (int i=0; i < ImgConverter.ImgEnumsList.Count; i++)
        {
          if (i > 0)
          {
            sBuilder.Append(Environment.NewLine);
          }
          sBuilder.Append(sIndent + ImgConverter.ImgEnumsList[i] + ",");
          sIndent = new string(' ', iIndent);
        }
      }
      else if(sParName.Equals("BINARKA_GRAFIKI", StringComparison.InvariantCultureIgnoreCase))
      {
        // Bytes are written as "0xNN," with 20 per line. Example: 45 bytes give lines of 20, 20
        // and 5, and each new line is indented to the placeholder column.
        for(int i = 0; i < DataBlock.ArrayItemsCount; i++)
        {
          if(i>0 && (i%20)==0)
          {
            sBuilder.AppendLine();
            sBuilder.Append(new string(' ', iIndent));
          }
          // ToString("X") gives no leading zero, so PadLeft makes 10 appear as "0x0A".
          sBuilder.Append("0x" + DataBlock.DataArray[i].ToString("X").PadLeft(2, '0') + ",");
        }
      }
    }

    /// <summary>
    /// Only the first "{{" on each line is expanded. The text before it and the text after the
    /// matching "}}" are kept on the same output line.
    /// </summary>
    public static void TworzPlikZSzablonu(StreamReader fileReader, StringBuilder sBuilder)
    {
      string txt = string.Empty;

      try
      {
        while (fileReader.Peek() >= 0)
        {
          txt = fileReader.ReadLine();
          int iOffset = txt.IndexOf("{{");
          if(iOffset >= 0)
          {
            // After the skip, iOffset points at the name, and iOffset-2 is the placeholder's
            // column, which is passed on as the indent. Example: "  {{ENUM_GRAFIKI}}" gives indent
            // 2.
            iOffset += 2;
            int iOffset2 = txt.IndexOf("}}", iOffset);
            if(iOffset2 < 0)
            {
              // A missing "}}" stops the loop. The catch below prints the message, and the lines
              // already built are still written by the callers.
              throw new Exception("Brakujace nawiasy koncowe \"}}\". Sprawdz szablon.");
            }
            string sDocelowy = txt.Substring(iOffset, iOffset2- iOffset);
            sBuilder.Append(txt.Substring(0, (iOffset-2)));
            InsertPartsToFileContent(sDocelowy, (iOffset-2), ref sBuilder);
            sBuilder.AppendLine(txt.Substring(iOffset2+2));
          }
          else
          {
            sBuilder.AppendLine(txt);
          }
        }
      }
      catch (Exception exc)
      {
        m_consoleHelper.WriteLine("Error: " + exc.Message);
      }
    }

    /// <summary>
    /// The template is opened outside the try, so a failure to open it propagates to the caller.
    /// The output name is the template name minus its last extension, for example "images.h.tpl"
    /// becomes "images.h".
    /// </summary>
    public static void MakeHeaderFromTemplate(string sciezkaPlikuNaglowkowego, string sKatalogWyjsciowy)
    {
      FileInfo fsUchwyt = new FileInfo(sciezkaPlikuNaglowkowego);
      m_consoleHelper.WriteLine("Tworzenie struktury pliku naglowkowego na podstawie szablonu: ");
      m_consoleHelper.WriteLine("\t" + fsUchwyt.FullName);

      StreamReader sReader = fsUchwyt.OpenText();
      StringBuilder sBuilder = new StringBuilder();
      TworzPlikZSzablonu(sReader, sBuilder);
      sReader.Close();

      try
      {
        string sSciezkaPliku = fsUchwyt.FullName.Substring(0, fsUchwyt.FullName.Length - fsUchwyt.Extension.Length);
        // The file is placed in the output directory only if that directory exists; otherwise it
        // is written beside the template.
        if( !string.IsNullOrEmpty(sKatalogWyjsciowy) && Directory.Exists(sKatalogWyjsciowy))
        {
          string sUzupelnienie;

          // A separator is added only when the directory path does not already end with one.
          if(sKatalogWyjsciowy.EndsWith(@"\") || sKatalogWyjsciowy.EndsWith(@"/"))
          {
            sUzupelnienie = string.Empty;
          }
          else
          {
            sUzupelnienie = Path.DirectorySeparatorChar+"";
          }
          sSciezkaPliku = sKatalogWyjsciowy + sUzupelnienie + fsUchwyt.Name.Substring(0,fsUchwyt.Name.Length - fsUchwyt.Extension.Length);
        }
        StreamWriter swyjsciowy = new StreamWriter(sSciezkaPliku, false, Encoding.Default);
        swyjsciowy.Write(sBuilder.ToString());
        swyjsciowy.Flush();
        swyjsciowy.Close();
        m_consoleHelper.WriteLine("Zapisanie pliku naglowkowego: ");
        m_consoleHelper.WriteLine("\t" + sSciezkaPliku);
      }
      catch (Exception exc)
      {
        m_consoleHelper.WriteLine("Error: " + exc.Message);
      }
    }

    /// <summary>
    /// Same steps as MakeHeaderFromTemplate, applied to the source template.
    /// </summary>
    public static void MakeSourceFromTemplate(string sciezkaPlikuZrodlowego, string sKatalogWyjsciowy)
    {
      FileInfo fsUchwyt = new FileInfo(sciezkaPlikuZrodlowego);
      m_consoleHelper.WriteLine("Tworzenie struktury pliku zrodlowego na podstawie szablonu: ");
      m_consoleHelper.WriteLine("\t" + fsUchwyt.FullName);

      StreamReader sReader = fsUchwyt.OpenText();
      StringBuilder sBuilder = new StringBuilder();
      TworzPlikZSzablonu(sReader, sBuilder);
      sReader.Close();

      try
      {
        string sSciezkaPliku = fsUchwyt.FullName.Substring(0, fsUchwyt.FullName.Length - fsUchwyt.Extension.Length);
        if( !string.IsNullOrEmpty(sKatalogWyjsciowy) && Directory.Exists(sKatalogWyjsciowy))
        {
          string sUzupelnienie;

          if(sKatalogWyjsciowy.EndsWith(@"\") || sKatalogWyjsciowy.EndsWith(@"/"))
          {
            sUzupelnienie = string.Empty;
          }
          else
          {
            sUzupelnienie = Path.DirectorySeparatorChar+"";
          }
          sSciezkaPliku = sKatalogWyjsciowy + sUzupelnienie + fsUchwyt.Name.Substring(0,fsUchwyt.Name.Length - fsUchwyt.Extension.Length);
        }
        StreamWriter swyjsciowy = new StreamWriter(sSciezkaPliku, false, Encoding.Default);
        swyjsciowy.Write(sBuilder.ToString());
        swyjsciowy.Flush();
        swyjsciowy.Close();
        m_consoleHelper.WriteLine("Zapisanie pliku zrodlowego: ");
        m_consoleHelper.WriteLine("\t" + sSciezkaPliku);
      }
      catch (Exception exc)
      {
        m_consoleHelper.WriteLine("Error: " + exc.Message);
      }
    }

    static void Main(string[] args)
    {
      string sPlikGrafiki = null;
      string sPlikDeskryptora = null;
      string sPlikNaglowkowy = null;
      string sPlikZrodlowy = null;
      string sKatalogWyjsciowy = null;

      // Each option takes the next argument as its value, trimmed, unless that argument starts
      // with "-". In that case the option is ignored, and a later repeat overrides an earlier
      // value.
      for(int i=0; i<args.Length;i++)
      {
        if(args[i].Equals("-p"))
        {
          if((i < (args.Length-1)) && !args[i+1].StartsWith("-"))
          {
            sPlikGrafiki = args[i+1].Trim();
          }
        }
        else if(args[i].Equals("-d"))
        {
          if((i < (args.Length-1)) && !args[i+1].StartsWith("-"))
          {
            sPlikDeskryptora = args[i+1].Trim();
          }
        }
        else if(args[i].Equals("-h"))
        {
          if((i < (args.Length-1)) && !args[i+1].StartsWith("-"))
          {
            sPlikNaglowkowy = args[i+1].Trim();
          }
        }
        else if(args[i].Equals("-s"))
        {
          if((i < (args.Length-1)) && !args[i+1].StartsWith("-"))
          {
            sPlikZrodlowy = args[i+1].Trim();
          }
        }
        else if(args[i].Equals("-o"))
        {
          if((i < (args.Length-1)) && !args[i+1].StartsWith("-"))
          {
            sKatalogWyjsciowy = args[i+1].Trim();
          }
        }
        else if(args[i].Equals("-h") || args[i].Equals("-help"))
        {
          m_consoleHelper.PrintUsage();
          return;
        }
      }

      // The image, descriptor, header-template and source-template paths are all required; -o is
      // optional. If any required path is missing, usage is printed and nothing is converted.
      if(!string.IsNullOrEmpty(sPlikGrafiki) &&
          !string.IsNullOrEmpty(sPlikDeskryptora) &&
          !string.IsNullOrEmpty(sPlikNaglowkowy) &&
          !string.IsNullOrEmpty(sPlikZrodlowy))
      {
        Konwertuj(sPlikGrafiki, sPlikDeskryptora);
        SaveFiles(sPlikGrafiki, sPlikNaglowkowy, sPlikZrodlowy, sKatalogWyjsciowy);
      }
      else
      {
        m_consoleHelper.PrintUsage();
      }
    }
  }
}
