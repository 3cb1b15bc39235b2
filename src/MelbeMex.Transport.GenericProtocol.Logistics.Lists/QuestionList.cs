namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// How a question is answered.
    /// </summary>
    public enum QuestionTypes
    {
        FreeText
    }

    /// <summary>
    /// A question of a trip check.
    /// </summary>
    public class QuestionItem : ListItem
    {
        public QuestionTypes QuestionType { get; set; }
    }

    /// <summary>
    /// The questions of a pre-trip or, with postTrip true, a post-trip check.
    /// </summary>
    public class QuestionList : List
    {
        public QuestionList(bool postTrip)
            : base(postTrip ? ListTypes.PostTrip : ListTypes.PreTrip)
        {
        }
    }

    /// <summary>
    /// The driver's answers to a question list.
    /// </summary>
    public class AnsweredQuestions
    {
    }
}
