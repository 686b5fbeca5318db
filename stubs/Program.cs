// The stand-ins, one command each; the README names what each stands in for.
namespace Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "controller": return Controller.ControllerStub.Run(args[1..]);
            case "driver": return DriverStub.Run(args);
            case "gateway": return GatewayStub.Run(args);
            case "ui": return Ui.RunAsync(int.Parse(args[1])).GetAwaiter().GetResult();
            default:
                Console.Error.WriteLine("usage: dotnet run --project stubs -- controller|driver|gateway|ui PORT [...]");
                return 2;
        }
    }
}
