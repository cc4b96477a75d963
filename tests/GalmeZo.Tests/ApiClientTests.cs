using Avalonia.Headless.XUnit;
using GalmeZo.Network;
using Xunit;

namespace GalmeZo.Tests;

public class ApiClientTests
{
    // On the UI thread: signing out tells every main window built by earlier tests to rebuild its account bar.
    [AvaloniaFact]
    public async Task ApiClient_reads_the_stand_in_and_turns_error_envelopes_into_ApiException()
    {
        TestSite.Use();
        var (items, meta) = await ApiClient.Shared.SearchAsync("星", 1);
        Assert.NotEmpty(items);
        Assert.NotNull(meta);
        var hits = await ApiClient.Shared.SuggestAsync("星");
        Assert.Contains(hits, h => h.TitleMarked.Contains("<b>星</b>"));
        var e = await Assert.ThrowsAsync<ApiException>(() => ApiClient.Shared.MeAsync());
        Assert.Equal(401, e.Code);
    }
}
