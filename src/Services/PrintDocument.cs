using System;
using System.Collections.Generic;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.Core.Services;
using MelbeMex.Transport.CE.API;
using System.IO;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// Ordered list of printer commands; the bytes are sent in list order, so settings such as bold
  /// apply to everything that follows until changed.
  /// </summary>
  public class PrintDocument
  {
    private List<PrintCommand> _printCommands;

    public List<PrintCommand> PrintCommands
    {
      get { return _printCommands; }
    }

    public PrintDocument()
    {
      _printCommands = new List<PrintCommand>();
    }
    /// <summary>
    /// print this document
    /// </summary>
    public void Print()
    {
      byte[] buffer = GetPrintData();
      // Looks up the shared service registered as "Printer"; throws when it is missing or is not a
      // PrinterService.
      PrinterService printer = ServicesList.Instance["Printer"] as PrinterService;
      if (printer != null)
      {
        printer.Print(buffer);
      }
      else
      {
        throw new Exception("Can't find Printer service");
      }
    }
    /// <summary>
    /// get the data to send to the printer
    /// </summary>
    /// <returns></returns>
    public byte[] GetPrintData()
    {
      using (MemoryStream ms = new MemoryStream())
      {
        // A command that returns a null array causes an exception here; an empty list yields an
        // empty array.
        foreach (PrintCommand command in _printCommands)
        {
          byte[] commandData = command.Print();
          ms.Write(commandData, 0, commandData.Length);
        }
        return ms.ToArray();
      }
    }
  }
}
