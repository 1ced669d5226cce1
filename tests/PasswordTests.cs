using SyriNia.Host.Security;
using SyriNia.Host.Ui;

namespace SyriNia.Host.Tests;

public sealed class PasswordTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_password_shorter_than_eight_characters_is_refused_and_nothing_is_kept()
    {
        var password = new AccessPassword(_folder);

        Assert.Throws<ArgumentException>(() => password.Set("1234567", allowControl: false));

        var again = new AccessPassword(_folder);
        Assert.False(again.IsSet);
        Assert.True(again.AllowControl);
    }

    [Fact]
    public void A_password_is_kept_as_a_hash_across_starts_until_it_is_cleared()
    {
        var password = new AccessPassword(_folder);
        var changes = 0;
        password.Changed += () => changes++;

        password.Set("caballo-correcto", allowControl: false);
        Assert.True(new AccessPassword(_folder) is { IsSet: true, AllowControl: false });
        Assert.DoesNotContain("caballo-correcto", File.ReadAllText(Directory.GetFiles(_folder).Single()));

        password.SetAllowControl(true);
        Assert.True(new AccessPassword(_folder) is { IsSet: true, AllowControl: true });

        password.Clear();
        Assert.False(new AccessPassword(_folder).IsSet);
        Assert.Equal(3, changes);
    }

    [Fact]
    public void The_password_dialog_page_is_embedded_with_the_placeholder_LocalDialog_fills()
    {
        using var page = typeof(LocalDialog).Assembly.GetManifestResourceStream("Dialogs.password.html");

        Assert.NotNull(page);
        Assert.Contains("/*DATA*/null", new StreamReader(page).ReadToEnd());
    }
}
