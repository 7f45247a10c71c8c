/*
 * Tests the parts of the library that need no server: the connection-string builder, checked by
 * parsing its output with SqlConnectionStringBuilder, and the Helpers functions, whose F# option
 * results show up here as null for None and .Value for Some.
 */
using System.Data.SqlClient;
using Mellaria.SAF.SAFSQLClient;
using Microsoft.FSharp.Core;
using Xunit;

public class HelpersTests
{
    [Fact]
    public void SetConnectionUsesSqlLoginOrWindowsLogin()
    {
        var sql = new SqlConnectionStringBuilder(Connection.setConnection("app", "srv", "db", "sa", "pw"));
        Assert.Equal(("srv", "db", "app", "sa", "pw", false, true, false),
            (sql.DataSource, sql.InitialCatalog, sql.ApplicationName, sql.UserID, sql.Password, sql.IntegratedSecurity, sql.Encrypt, sql.TrustServerCertificate));
        // An empty user name or one with a domain backslash switches to Windows login and drops
        // the password.
        foreach (var user in new[] { "", "DOMAIN\\me" })
        {
            var win = new SqlConnectionStringBuilder(Connection.setConnection("app", "srv", "db", user, "pw"));
            Assert.True(win.IntegratedSecurity);
            Assert.Equal("", win.Password);
        }
    }

    [Fact]
    public void AtEqualsMatchesStringsCharsAndValues()
    {
        // Strings match case-insensitively (WORLD in Hello World) but a char case-sensitively (B
        // not in abc); a number is searched as invariant text, so 1.5 is found in price 1.5 but
        // not in price 1,5.
        Assert.True(Helpers.op_AtEquals("Hello World", "WORLD"));
        Assert.True(Helpers.op_AtEquals("a\\b", '\\'));
        Assert.False(Helpers.op_AtEquals("abc", 'B'));
        Assert.True(Helpers.op_AtEquals("price 1.5", 1.5));
        Assert.False(Helpers.op_AtEquals("price 1,5", 1.5));
        Assert.True(Helpers.isEmpty("") && Helpers.isEmpty(null) && !Helpers.isEmpty("x"));
    }

    [Fact]
    public void MatchGroupsAndExtractIdParameter()
    {
        var groups = Helpers.MatchGroups("(\\w+)=(\\d+)", "key=42").Value;
        Assert.Equal(new[] { "key=42", "key", "42" }, new[] { groups[0].Value, groups[1].Value, groups[2].Value });
        Assert.Null(Helpers.MatchGroups("\\d", "none"));
        Assert.Null(Helpers.MatchGroups("\\d", null));
        Assert.Equal("42", Helpers.ExtractIdParameter(" ID = 42").Value);
        Assert.Null(Helpers.ExtractIdParameter("name = 42"));
    }

    [Fact]
    public void DprintFormatsAndDiscards()
    {
        var f = Helpers.dprint(new PrintfFormat<FSharpFunc<int, Unit>, Unit, string, Unit>("n=%d"));
        Assert.Null(f.Invoke(5));
    }
}
