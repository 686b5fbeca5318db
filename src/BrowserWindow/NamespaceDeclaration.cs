// StatusProvider imports this namespace; no type lives in it yet.
namespace Shared.Client.Logic.BrowserWindow;
