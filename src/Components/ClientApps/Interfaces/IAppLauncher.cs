/*
 * Launches a URI asynchronously and passes along a source string with it.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IAppLauncher
{
    Task LaunchAsync(string uri, string source);
}
