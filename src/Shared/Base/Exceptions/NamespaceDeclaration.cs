// VpnDriverCommunication.cs imports this namespace; no type lives in it yet.
namespace Shared.Base.Exceptions;
