using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.Core.Security;
using MelbeMex.Transport.CE.Core.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.CE.Jobs
{
	/// <summary>
	/// The "Jobs" model, a provider of the "Models" service: it keeps the predefined-message list
	/// the MCC data handler ("Mcc" service) raises last, so a predefined message is sent by its
	/// text. Until the first list it holds an empty one with id 0.
	/// </summary>
	public class JobsModel : ProviderBase, IJobsModel, IRunnable
	{
		private static readonly ILog _log = LogManager.GetLogger(typeof(JobsModel));

		private List _predefinedMessages;

		public JobsModel()
		{
			_predefinedMessages = new List(ListTypes.Messages);
			_predefinedMessages.Id = new ListId(0, 0);
		}

		public List PredefinedMessages
		{
			get { return _predefinedMessages; }
		}

		public string PredefinedMessageText(int id)
		{
			foreach (ListItem item in _predefinedMessages.ListItems)
			{
				if (item.ItemId == id)
				{
					return item.Name;
				}
			}
			return null;
		}

		public void Run()
		{
			InterfaceCommsService mcc = ServicesList.Instance["Mcc"] as InterfaceCommsService;
			if (mcc != null && mcc.DataHandler != null)
			{
				mcc.DataHandler.OnPredefinedMessagesList += new MccDataReceived(PredefinedMessagesReceived);
			}
			else
			{
				_log.Error("No MCC data handler, predefined messages are not kept");
			}
		}

		private void PredefinedMessagesReceived(object data)
		{
			_predefinedMessages = (List)data;
			_log.InfoFormat("Predefined messages list {0}: {1} messages", _predefinedMessages.Id.Id, _predefinedMessages.ListItems.Count);
		}
	}
}
