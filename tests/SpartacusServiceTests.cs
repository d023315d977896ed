using Spartacus.Utility;
using Xunit;

// The tests share the working folder, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spartacus.Utility.Tests;

/// <summary>
/// Each test runs in a new working folder.
/// </summary>
public sealed class SpartacusServiceTests : IDisposable
{
    private readonly string previousFolder = Directory.GetCurrentDirectory();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public SpartacusServiceTests()
    {
        Directory.SetCurrentDirectory(folder);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previousFolder);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void GetAppVersion_DropsBuildMetadata_AndFallsBackWithoutApp()
    {
        Assert.Equal("1.0.0", SpartacusService.GetAppVersion());

        File.Copy(typeof(SpartacusServiceTests).Assembly.Location, "Spartacus.exe");
        Assert.Equal("2.3.1", SpartacusService.GetAppVersion());
    }
}
