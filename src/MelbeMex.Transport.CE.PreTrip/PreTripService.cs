using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.CE.Core.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.CE.PreTrip
{
	/// <summary>
	/// The "PreTrip" service: it keeps the pre-trip question list the MCC data handler ("Mcc"
	/// service) raises last; QuestionsId is that list's id, 0 before any.
	/// </summary>
	public class PreTripService : ServiceBase, IPreTripService, IRunnable
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(PreTripService));

		private QuestionList _questions;

		public int QuestionsId
		{
			get { return _questions == null ? 0 : _questions.Id.Id; }
		}

		public void Run()
		{
			InterfaceCommsService mcc = ServicesList.Instance["Mcc"] as InterfaceCommsService;
			if (mcc != null && mcc.DataHandler != null)
			{
				mcc.DataHandler.OnPreTrip += new MccDataReceived(PreTripReceived);
			}
			else
			{
				_log.Error("No MCC data handler, pre-trip questions are not kept");
			}
		}

		private void PreTripReceived(object data)
		{
			_questions = (QuestionList)data;
			_log.InfoFormat("Pre-trip questions {0}: {1} questions", _questions.Id.Id, _questions.ListItems.Count);
		}
	}
}
