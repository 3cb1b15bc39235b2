namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// A driver points rule the M16 reports for the terminal to check; when it is broken the
    /// terminal reports Id, Points and the outputs back (IM16Service.SendMdtRuleBroken).
    /// </summary>
    public class MDTRule
    {
        public int Id;
        public int Points;
        public int Output1;
        public int Output2;
    }
}
