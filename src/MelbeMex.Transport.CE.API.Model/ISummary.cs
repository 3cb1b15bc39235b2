namespace MelbeMex.Transport.CE.API.Model
{
    /// <summary>
    /// A model that can sum up what it holds in one line of text (the phone model: its SMS
    /// messages).
    /// </summary>
    public interface ISummary
    {
        string Summary { get; }
    }
}
