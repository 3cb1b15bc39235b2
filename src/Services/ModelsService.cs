using MelbeMex.Sys.Services;
using MelbeMex.Transport.CE.API;

namespace MelbeMex.Transport.CE.Core.Services
{
  /// <summary>
  /// The "Models" service: its providers are the models ("Status", "Phone", "Jobs"), found by
  /// the name each was loaded under.
  /// </summary>
  public class ModelsService : ServiceBase, IModelList
  {
    public IModel GetModel(string name)
    {
      IProvider provider;
      _providers.TryGetValue(name, out provider);
      return provider as IModel;
    }
  }
}
