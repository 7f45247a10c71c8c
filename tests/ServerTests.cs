using System;
using System.Data.SqlClient;
using Mellaria.SAF.SAFSQLClient;
using Xunit;

// Runs against the SQL Server stand-in that stubs/sqlserver.sh starts (PostgreSQL SQL).
public class ServerTests
{
    static readonly string Conn = Connection.setConnection("SAFTests",
        Environment.GetEnvironmentVariable("SAF_SQL_SERVER"), Environment.GetEnvironmentVariable("SAF_SQL_DATABASE"), "sa", "secret");

    static void Sql(string q)
    {
        using (var c = new Command(Conn, q)) c.ExecuteSQL(q);
    }

    /// <summary>
    /// Runs once before the first test of the class; ids 1 to 4, prices 1.50, 2.50, 3.25 and 4.00,
    /// and a NULL note on id 2 are the values the assertions below are traced from.
    /// </summary>
    static ServerTests()
    {
        Sql(@"CREATE TABLE items(id int, name text, price numeric, note text);
              INSERT INTO items VALUES (1, 'a', 1.50, 'x'), (2, 'b', 2.50, NULL), (3, 'c', 3.25, 'y'), (4, 'd', 4.00, 'z')");
    }

    [Fact]
    public void GetStringReadsOneValueAsInvariantText()
    {
        // Numbers come back as invariant text (1.5, not 1,5); both a query with no row (id 99) and
        // a NULL value (note of id 2) give an empty string.
        Assert.Equal("1.5", SQLFunctions.GetString(Conn, "SELECT 1.5::numeric"));
        Assert.Equal("b", SQLFunctions.GetString(Conn, "SELECT name FROM items WHERE id = 2"));
        Assert.Equal("", SQLFunctions.GetString(Conn, "SELECT name FROM items WHERE id = 99"));
        Assert.Equal("", SQLFunctions.GetString(Conn, "SELECT note FROM items WHERE id = 2"));
    }

    [Fact]
    public void StoredProcedureTakesValuesAndReturnsOutput()
    {
        Sql(@"CREATE TABLE parts(id serial, name text, qty int);
              CREATE PROCEDURE add_part(p_name text, p_qty int, INOUT p_id int) LANGUAGE plpgsql AS
              $$ BEGIN INSERT INTO parts(name, qty) VALUES (p_name, p_qty) RETURNING id INTO p_id; END $$");
        var derived = new Command(Conn, "add_part");
        derived.DeriveParameters();
        Assert.Equal("@p_name", derived.get_ParameterByOrdinal(0).Name);
        Assert.Equal(DirectionEnum.InputOutput, derived["@p_id"].Direction);
        Assert.Equal(TypeEnum.Integer, derived["@p_qty"].Type);
        derived["@p_name"].Value = "bolt";
        derived["@p_qty"].Value = 3;
        derived["@p_id"].Value = DBNull.Value;
        derived.Execute();
        // The output id arrives as an int; serial starts at 1 on the new table, so the three calls
        // give 1, 2 and 3, and count(*) is bigint in PostgreSQL, hence 1L.
        Assert.Equal(1, derived["@p_id"].Value);
        Assert.Equal(1L, derived.ExecuteScalar("SELECT count(*) FROM parts"));
        derived.Close();

        var added = new Command(Conn, "add_part");
        added.AddParameter("@p_name", TypeEnum.NVarChar, 10, "nut");
        added.AddParameter("@p_qty", TypeEnum.Integer, 7);
        added["@p_id"] = new Parameter { Name = "@p_id", Type = TypeEnum.Integer, Direction = DirectionEnum.InputOutput, Value = DBNull.Value };
        added.Execute();
        Assert.Equal(2, added["@p_id"].Value);
        // ExecuteSQL on a procedure command runs plain SQL text; it moves bolt's qty from 3 to 4,
        // which is why the final check reads bolt:4.
        added.ExecuteSQL("UPDATE parts SET qty = 4 WHERE id = 1");
        added.Close();

        // The Parameter is built outside the using block and read after the command is disposed,
        // so the output id lands in the caller's own object.
        var id = new Parameter { Name = "@p_id", Type = TypeEnum.Integer, Direction = DirectionEnum.InputOutput, Value = DBNull.Value };
        using (var third = new Command(Conn, "add_part"))
        {
            third.AddParameter("@p_name", TypeEnum.VarChar, "washer");
            third.AddParameter("@p_qty", TypeEnum.Integer, 9);
            third.AddParameter(id);
            third.Execute();
        }
        Assert.Equal(3, id.Value);
        Assert.Equal("bolt:4,nut:7,washer:9", SQLFunctions.GetString(Conn, "SELECT string_agg(name || ':' || qty, ',' ORDER BY id) FROM parts"));
    }

    [Fact]
    public void ParameterTypesReachTheServer()
    {
        Sql(@"CREATE TABLE typed(i int, t int2, f float8, m numeric, d timestamp, g uuid, n numeric, v text, w text, x text, b bytea, s timestamp);
              CREATE PROCEDURE put_typed(i int, t int2, f float8, m numeric, d timestamp, g uuid, n numeric, v text, w text, x text, b bytea, s timestamp)
              LANGUAGE sql AS $$ INSERT INTO typed VALUES (i, t, f, m, d, g, n, v, w, x, b, s) $$");
        using (var c = new Command(Conn, "put_typed"))
        {
            c.AddParameter("@i", TypeEnum.Integer, 1);
            c.AddParameter("@t", TypeEnum.TinyInt, 2);
            c.AddParameter("@f", TypeEnum.Float, 1.5);
            c.AddParameter("@m", TypeEnum.Money, 3.25m);
            c.AddParameter("@d", TypeEnum.DateTime, new DateTime(2026, 1, 2, 3, 4, 5));
            c.AddParameter("@g", TypeEnum.Guid, new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"));
            c.AddParameter("@n", TypeEnum.Decimal, 2.5m);
            c.AddParameter("@v", TypeEnum.VarChar, "abc");
            c.AddParameter("@w", TypeEnum.NVarChar, "\u00e9");
            c.AddParameter("@x", TypeEnum.NText, "long");
            c.AddParameter("@b", TypeEnum.VarBinary, new byte[] { 1, 2 });
            c.AddParameter("@s", TypeEnum.TimeStamp, new DateTime(2026, 5, 6, 7, 8, 9));
            c.Execute();
        }
        Assert.Equal("1|2|1.5|3.25|2026-01-02 03:04:05|6f9619ff-8b86-d011-b42d-00c04fc964ff|2.50000|abc|\u00e9|long|0102|2026-05-06 07:08:09",
            SQLFunctions.GetString(Conn, "SELECT concat_ws('|', i, t, f, m, d, g, n, v, w, x, encode(b, 'hex'), s) FROM typed"));
    }

    [Fact]
    public void SqlTextBindsNamedValues()
    {
        using var cmd = new Command(Conn, "");
        cmd.ExecuteSQL("CREATE TABLE notes(id int, body text, at timestamp)");
        // Values bound with the dynamic assignment operator stay on the command: @id serves the
        // INSERT and both SELECTs without being bound again.
        Command.op_DynamicAssignment(cmd, "id", 5);
        Command.op_DynamicAssignment(cmd, "body", "hello");
        Command.op_DynamicAssignment(cmd, "at", new DateTime(2026, 1, 2, 3, 4, 5));
        cmd.ExecuteSQL("INSERT INTO notes VALUES (@id, @body, @at)");
        Assert.Equal("hello", cmd.ExecuteScalar("SELECT body FROM notes WHERE id = @id"));
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), cmd.ExecuteScalar("SELECT at FROM notes WHERE id = @id"));
    }

    [Fact]
    public void RecordsetMovesAndReadsFields()
    {
        IRecordset rs = new Recordset(Conn, "SELECT id, name, price, note FROM items ORDER BY id");
        Assert.Equal((4, 4, false, false), (rs.RecordCount, rs.FieldCount, rs.BOF, rs.EOF));
        Assert.Equal(new object[] { 1, "a", 1.50m }, new[] { rs.Id, rs["name"], rs[2] });
        rs.MovePrevious();
        Assert.True(rs.BOF);
        rs.MoveLast();
        Assert.Equal("d", rs["name"]);
        rs.MoveNext();
        Assert.True(rs.EOF);
        // Move(1, 0) from EOF lands on position 1, the second row, so positions count from 0 at
        // the first row.
        rs.Move(1, 0);
        // StrField keeps the numeric's scale (2.50); the NULL note reads as 0 through the indexer,
        // the same as its DefaultValue.
        Assert.Equal((1, "2.50", true, false), (rs.AbsolutePosition, rs.get_StrField("price"), rs.get_IsNull("note"), rs.get_IsNull(1)));
        Assert.Equal(0, rs["note"]);
        Assert.Equal(0, rs.get_DefaultValue("note"));
        Assert.Equal(("name", 1, "nvarchar", "int"), (rs.get_FieldName(1), rs.get_FieldIndex("name"), rs.get_FieldType("note"), rs.get_FieldType(0)));
        Assert.Equal("SELECT id, name, price, note FROM items ORDER BY id", rs.Query);
        rs.Close();
    }

    [Fact]
    public void RecordsetFindsFiltersAndCopiesRows()
    {
        IRecordset rs = new Recordset(Conn, "SELECT id, name, price FROM items ORDER BY id");
        // Find searches from the first row and lands on b at position 1; FindNext starts after the
        // current row, so price > 1 skips b and stops at c.
        Assert.True(rs.Find("name = N'b'"));
        Assert.Equal(1, rs.AbsolutePosition);
        Assert.True(rs.FindNext("price > 1"));
        Assert.Equal("c", rs["name"]);
        Assert.False(rs.Find("name = 'zz'"));
        Assert.True(rs.EOF);

        rs.MoveFirst();
        // GetRows starts at the current row; from position 2 a request for five rows returns only
        // the two left, in the requested column order, and the key values then come from row c
        // with upper-cased names.
        Assert.Equal(new object[,] { { 1, "a", 1.50m }, { 2, "b", 2.50m } }, rs.GetRows(2, new string[0]));
        rs.Move(2, 0);
        Assert.Equal(new object[,] { { "c", 3 }, { "d", 4 } }, rs.GetRows(5, new[] { "name", "id" }));
        var keys = rs.GetKeyValues();
        Assert.Equal(new object[] { "c", 3 }, new[] { keys["NAME"], keys["ID"] });

        // price > 3 keeps c and d: two rows, c current, GetFilter echoing the text; Find then
        // searches only those rows, and a malformed filter returns false instead of throwing.
        Assert.True(rs.Filter("price > 3"));
        Assert.Equal(new object[] { 2, "c", "price > 3" }, new object[] { rs.RecordCount, rs["name"], rs.GetFilter });
        Assert.False(rs.Find("name = 'b'"));
        Assert.False(rs.Filter("name = = 'b'"));
    }

    [Fact]
    public void RecordsetAddsAndDeletesRows()
    {
        IRecordset rs = new Recordset(Conn, "SELECT id, name FROM items ORDER BY id");
        rs.Filter("id > 2");
        rs.AddNew();
        // Although the filter left two rows, AddNew reports 5 rows with the new one at position 4.
        Assert.Equal((true, 5, 4), (rs.IsAdded, rs.RecordCount, rs.AbsolutePosition));
        rs["name"] = "e";
        rs[0] = 5;
        Assert.Equal(new object[] { 5, "e" }, new[] { rs.Id, rs["name"] });
        rs.Update();
        Assert.False(rs.IsAdded);

        rs.Move(2, 0);
        // Deleting row a shifts c from position 2 to 1; restoring the bookmark still finds c and
        // reads back the same bookmark, so a bookmark follows its row, not its position.
        int mark = rs.Bookmark;
        rs.MoveFirst();
        rs.Delete();
        Assert.Equal(new object[] { 4, "b" }, new object[] { rs.RecordCount, rs["name"] });
        rs.Bookmark = mark;
        Assert.Equal(new object[] { 1, "c" }, new object[] { rs.AbsolutePosition, rs["name"] });
        Assert.Equal(mark, rs.Bookmark);
        rs.AddNew();
        rs.CancelUpdate();
        Assert.Equal((false, 4), (rs.IsAdded, rs.RecordCount));
    }

    [Fact]
    public void IdRecordsetBrowsesIds()
    {
        IRecordset ids = new IDRecordset(Conn, "SELECT id FROM items ORDER BY id");
        Assert.Equal(new object[] { 4, 1 }, new object[] { ids.RecordCount, ids.Id });
        Assert.True(ids.Find("ID = 3"));
        Assert.Equal(new object[] { 2, 3, "3" }, new object[] { ids.AbsolutePosition, ids.Id, ids.get_StrField(null) });
        Assert.False(ids.Find("id = 9"));
        Assert.True(ids.EOF);
        Assert.False(ids.FindNext("id = 9"));
        Assert.Equal(0, ids.GetKeyValues()["ID"]);

        Assert.True(ids.Filter("id = 2"));
        Assert.Equal(new object[] { 1, 2, 2 }, new object[] { ids.RecordCount, ids.Id, ids.GetKeyValues()["ID"] });
        // Assigning through the null index changes the current id from 2 to 7; afterwards all four
        // rows are reported again, with 7 at position 1.
        ids[null] = 7;
        Assert.Equal(new object[] { 4, 1, 7 }, new object[] { ids.RecordCount, ids.AbsolutePosition, ids.Id });
        Assert.False(ids.Filter("name = 'b'"));
        Assert.True(ids.Filter(""));

        ids.Move(2, 0);
        int mark = ids.Bookmark;
        ids.MoveFirst();
        ids.Delete();
        ids.Bookmark = mark;
        // With id 1 deleted, the bookmark taken on id 3 finds it at position 1 of 3 rows; a null
        // column list makes GetRows return the id column.
        Assert.Equal(new object[] { 3, 1, 3 }, new object[] { ids.RecordCount, ids.AbsolutePosition, ids.Id });
        Assert.Equal(new object[,] { { 3 }, { 4 } }, ids.GetRows(5, null));
        Assert.Equal(3, ids.GetKeyValues()["ID"]);
        ids.Filter("id = 4");
        ids.Delete();
        ids.MoveFirst();
        Assert.Equal(new object[,] { { 7 }, { 3 } }, ids.GetRows(5, null));
        ids.AddNew();
        Assert.Equal(new object[] { true, 3, 0 }, new object[] { ids.IsAdded, ids.RecordCount, ids.Id });
        ids.CancelUpdate();
        Assert.Equal(new object[] { false, 2 }, new object[] { ids.IsAdded, ids.RecordCount });
        ids.Close();
    }

    [Fact]
    public void ServerErrorsRaiseSqlException()
    {
        var e = Assert.Throws<SqlException>(() => SQLFunctions.GetString(Conn, "SELECT * FROM no_such_table"));
        Assert.Contains("no_such_table", e.Message);
        var other = Connection.setConnection("SAFTests", Environment.GetEnvironmentVariable("SAF_SQL_SERVER"), "no_such_db", "sa", "secret");
        // An unknown database fails at login, and the exception comes from the Command
        // constructor, so the connection is opened there.
        Assert.Throws<SqlException>(() => new Command(other, "SELECT 1"));
    }
}
