// LoginAction.cs and OnboardingLoginAction.cs import this namespace; no type lives in it yet.
namespace Shared.Utility.Json.Converters;
