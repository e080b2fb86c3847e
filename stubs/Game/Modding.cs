// Stands in for the game's modding interfaces (namespace Railroader.Modding): what a mod's entry
// point implements and what the game hands it. The host implements the context and logger.
using System;

namespace Railroader.Modding
{
    public interface IModLogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Error(Exception exception, string message);
    }

    public interface IModContext
    {
        string ModDirectory { get; }
        IModLogger Log { get; }
    }

    public interface IModEntryPoint
    {
        void OnModLoad(IModContext context);
        void OnModUnload();
    }

    public interface IWorldLifecycle
    {
        void OnWorldLoad();
        void OnWorldUnload();
    }
}
