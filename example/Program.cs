/*
 * Command-line entry point that maps one argument word to a single SpartacusService call and
 * returns 0 for a recognised word and 1 otherwise.
 */
using System;
using Spartacus.Utility;

// 示例：按给出的一个词（install、running、port、version 或 uninstall）调用 SpartacusService 的对应方法，
// 在当前目录下运行，并打印其返回值。
switch (args.Length == 1 ? args[0] : null)
{
    case "install":
        Console.WriteLine(SpartacusService.InstallService());
        break;
    case "running":
        Console.WriteLine(SpartacusService.IsRunning());
        break;
    case "port":
        Console.WriteLine(SpartacusService.GetAppPort());
        break;
    case "version":
        Console.WriteLine(SpartacusService.GetAppVersion());
        break;
    case "uninstall":
        // This is the only awaited call and it prints nothing, so success shows only as exit code
        // 0.
        await SpartacusService.UninstallServiceAsync();
        break;
    // No argument, more than one argument, or an unknown word all land here.
    default:
        Console.Error.WriteLine("usage: install | running | port | version | uninstall");
        return 1;
}

return 0;
