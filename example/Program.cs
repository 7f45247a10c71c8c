// A program using the library end to end, against the server that SAF_SQL_SERVER and
// SAF_SQL_DATABASE name (the stand-in started by stubs/sqlserver.sh, so the SQL is PostgreSQL's).
using System;
using Mellaria.SAF.SAFSQLClient;

var conn = Connection.setConnection("SAFExample", Environment.GetEnvironmentVariable("SAF_SQL_SERVER"),
    Environment.GetEnvironmentVariable("SAF_SQL_DATABASE"), "sa", "example");

// A command with empty text serves only to run the setup script; the CREATE statements have no IF
// NOT EXISTS, so a second run against the same database fails.
using (var setup = new Command(conn, ""))
{
    setup.ExecuteSQL(@"CREATE TABLE fruit(id serial, name text, qty int);
        CREATE PROCEDURE add_fruit(p_name text, p_qty int, INOUT p_id int) LANGUAGE plpgsql AS
        $$ BEGIN INSERT INTO fruit(name, qty) VALUES (p_name, p_qty) RETURNING id INTO p_id; END $$");
}

foreach (var (name, qty) in new[] { ("apple", 3), ("pear", 5), ("plum", 8) })
{
    // Each row gets its own command: DeriveParameters fetches add_fruit's parameters, the INOUT
    // p_id is seeded with DBNull, and Execute writes the new serial id back, giving 1, 2 and 3 on
    // a fresh table.
    var add = new Command(conn, "add_fruit");
    add.DeriveParameters();
    add["@p_name"].Value = name;
    add["@p_qty"].Value = qty;
    add["@p_id"].Value = DBNull.Value;
    add.Execute();
    Console.WriteLine($"added {name} as id {add["@p_id"].Value}");
    add.Close();
}

Console.WriteLine("fruit rows: " + SQLFunctions.GetString(conn, "SELECT count(*) FROM fruit"));

IRecordset rs = new Recordset(conn, "SELECT id, name, qty FROM fruit ORDER BY id");
for (rs.MoveFirst(); !rs.EOF; rs.MoveNext())
    Console.WriteLine($"  {rs["name"]}: {rs.get_StrField("qty")}");
// Find searches the whole recordset; pear is the second row, so this prints position 1.
if (rs.Find("name = 'pear'"))
    Console.WriteLine("found pear at position " + rs.AbsolutePosition);
rs.Close();

IRecordset ids = new IDRecordset(conn, "SELECT id FROM fruit");
Console.WriteLine("ids: " + ids.RecordCount);
ids.Close();
