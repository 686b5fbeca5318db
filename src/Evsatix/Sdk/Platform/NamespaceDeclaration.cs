// ConnectionStatusExtensions.cs imports this namespace; no type lives in it yet.
namespace Evsatix.Sdk.Platform;
