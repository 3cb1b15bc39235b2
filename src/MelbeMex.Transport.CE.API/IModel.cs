using MelbeMex.Sys.Services;

namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// A model: state the terminal holds and shows, found by name in the "Models" service.
    /// </summary>
    public interface IModel
    {
    }

    /// <summary>
    /// The "Models" service.
    /// </summary>
    public interface IModelList : IService
    {
        /// <summary>
        /// The named model ("Status", "Phone", "Jobs"), or null when there is none of that name.
        /// </summary>
        IModel GetModel(string name);
    }
}
