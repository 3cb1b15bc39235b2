using System.Text;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// Base printer command; subclasses set fixed byte sequences that are joined in order to build a
  /// document.
  /// </summary>
  public class PrintCommand
  {
    private byte[] _data;

    protected byte[] Data
    {
      get { return _data; }
      set { _data = value; }
    }
    /// <summary>
    /// print this command
    /// </summary>
    /// <returns>command data list</returns>
    public virtual byte[] Print()
    {
      // Returns the stored array itself, so changing the result changes the command.
      return _data;
    }
  }

  public class NewLinePrintCommand : PrintCommand
  {
    public NewLinePrintCommand()
    {
      Data = new byte[] { 10 };
    }
  }

  public class TextPrintCommand : PrintCommand
  {
    public TextPrintCommand(string text)
    {
      Data = Encoding.ASCII.GetBytes(text);
    }
  }

  public class BoldOnPrintCommand : PrintCommand
  {
    public BoldOnPrintCommand()
    {
      // ESC 'E' followed by 1 turns bold on; BoldOff sends 0 to turn it off.
      Data = new byte[] { 27, (byte)'E', 1 };
    }
  }

  public class BoldOffPrintCommand : PrintCommand
  {
    public BoldOffPrintCommand()
    {
      Data = new byte[] { 27, (byte)'E', 0 };
    }
  }

  public class LeftAlignOnPrintCommand : PrintCommand
  {
    public LeftAlignOnPrintCommand()
    {
      // ESC 'a' followed by 0, 1 or 2 sets left, centre or right alignment.
      Data = new byte[] { 27, (byte)'a', 0 };
    }
  }

  public class CentreAlignOnPrintCommand : PrintCommand
  {
    public CentreAlignOnPrintCommand()
    {
      Data = new byte[] { 27, (byte)'a', 1 };
    }
  }

  public class RightAlignOnPrintCommand : PrintCommand
  {
    public RightAlignOnPrintCommand()
    {
      Data = new byte[] { 27, (byte)'a', 2 };
    }
  }
}
