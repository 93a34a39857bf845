using PrivaVio.Core.DTOs;

namespace PrivaVio.MAUI.Tests;

/// <summary>The server's answers the tests prime FakeApi with (each test file may add its own part).</summary>
public static partial class Fixtures
{
    public static readonly Guid Ann = Guid.Parse("00000000-0000-0000-0000-0000000000a1");
    public static readonly Guid Bob = Guid.Parse("00000000-0000-0000-0000-0000000000b2");

    public static LoginResponse Login(string name = "Ann") =>
        new("token-" + name, Ann, "ann@example.com", name, false, "en", "EUR");

    public static UserDto Profile(string name = "Ann") =>
        new(Ann, "ann@example.com", name, false, null, "en", "EUR");
}
