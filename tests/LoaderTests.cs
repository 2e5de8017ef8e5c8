using Plugins.Acrobat;
using Plugins.BluebeamRevu;
using Plugins.Brave;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public class LoaderTests
{
    [Fact]
    public void Loader_RegistersEachFolderRetrieversInCallOrderAndStatusProvider()
    {
        using var test = new TestHost();

        Assert.Equal(
            [typeof(Brave89UrlRetreiver), typeof(Brave92UrlRetreiver), typeof(BluebeamRevuRetriever), typeof(AcrobatRetreiver), typeof(CustomTitleRetreiver)],
            test.Host.DocumentRetreivers.Select(r => r.GetType()));
        Assert.IsType<Brave70ApplicationStatusProvider>(Assert.Single(test.Host.StatusProviders));
        Assert.Contains(test.Host.Plugins, p => p is CustomTitlePlugin);
    }
}
