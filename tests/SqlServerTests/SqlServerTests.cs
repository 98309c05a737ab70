using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DBMapper;
using Xunit;

public class Item : IDbTableNaming
{
    /// <summary>
    /// CODE carries the PrimaryKey attribute, and PRICE is nullable, so an unset price stays null
    /// instead of becoming 0.
    /// </summary>
    [PrimaryKey]
    public string CODE { get; set; }
    public string NAME { get; set; }
    public double? PRICE { get; set; }

    string IDbTableNaming.DBTableName
    {
        get { return "ITEM"; }
    }
}

public class SqlServerTests
{
    /// <summary>
    /// Row i gets code "i", name "ni" and price i.5, so NewDb(3) seeds ('1','n1',1.5),
    /// ('2','n2',2.5) and ('3','n3',3.5).
    /// </summary>
    private static string NewDb(int items)
    {
        return Db.Create("create table ITEM (CODE VARCHAR(10) PRIMARY KEY, NAME VARCHAR(50), PRICE FLOAT);"
            + string.Concat(Enumerable.Range(1, items).Select(i => "insert into ITEM values ('" + i + "', 'n" + i + "', " + i + ".5);")));
    }

    private static string Codes(IEnumerable<Item> items)
    {
        return string.Join(",", items.Select(i => i.CODE));
    }

    [Fact]
    public void CreateGivesASqlServerMapper()
    {
        Assert.IsType<SqlServerDbMapper>(Db.SqlServer(NewDb(0)));
    }

    [Fact]
    public void InsertWritesTheNonEmptyPropertiesAndRefusesAnEmptyEntity()
    {
        string db = NewDb(0);
        IDbMapper mapper = Db.SqlServer(db);
        mapper.Insert(new Item { CODE = "a", PRICE = 2.25 });
        Assert.Equal(1, mapper.Execute(false));
        Assert.Equal("null|2.25", Db.Exec(db, "select ifnull(NAME, 'null') || '|' || PRICE from ITEM where CODE='a'"));
        // An entity with no property set is refused when it is queued, with the message "error
        // fields", before any Execute.
        Assert.Equal("error fields", Assert.ThrowsAny<Exception>(() => mapper.Insert(new Item())).Message);
    }

    [Fact]
    public void UpdateSetsTheOtherPropertiesByKeyAndRefusesNoKey()
    {
        string db = NewDb(2);
        IDbMapper mapper = Db.SqlServer(db);
        mapper.Update(new Item { CODE = "1", NAME = "z" });
        Assert.Equal(1, mapper.Execute());
        Assert.Equal("z 1.5,n2 2.5", Db.Exec(db, "select group_concat(NAME || ' ' || PRICE) from ITEM"));
        // Without CODE there is no key to match on, so Update throws as soon as it is called.
        Assert.ThrowsAny<Exception>(() => mapper.Update(new Item { NAME = "z" }));
    }

    [Fact]
    public void DeleteMatchesEveryNonEmptyProperty()
    {
        string db = NewDb(2);
        IDbMapper mapper = Db.SqlServer(db);
        mapper.Delete(new Item { CODE = "1", NAME = "other" });
        mapper.Delete(new Item { CODE = "2", NAME = "n2" });
        // The first delete matches nothing because row 1 is named n1, not other; only the second
        // removes a row, so Execute reports 1.
        Assert.Equal(1, mapper.Execute());
        Assert.Equal("1", Db.Exec(db, "select group_concat(CODE) from ITEM"));
    }

    [Fact]
    public void ExecuteInATransactionRollsBackAllOnAFailure()
    {
        string db = NewDb(0);
        IDbMapper mapper = Db.SqlServer(db);
        mapper.Insert(new Item { CODE = "a" });
        mapper.Insert(new Item { CODE = "b" });
        Assert.Equal(2, mapper.Execute(true));
        mapper.Insert(new Item { CODE = "c" });
        mapper.Insert(new Item { CODE = "a" });
        // CODE is the table's primary key, so the second a fails, and c is rolled back with it.
        Assert.ThrowsAny<Exception>(() => mapper.Execute(true));
        Assert.Equal("a,b", Db.Exec(db, "select group_concat(CODE) from ITEM"));
    }

    [Fact]
    public void ActionBindsMarkersFromTheEntity()
    {
        string db = NewDb(1);
        IDbMapper mapper = Db.SqlServer(db);
        mapper.Action("update ITEM set PRICE=@PRICE where CODE=@CODE", new Item { CODE = "1", PRICE = 9 });
        Assert.Equal(1, mapper.Execute());
        // The integer 9 comes back as 9.0 because PRICE is a FLOAT column.
        Assert.Equal(9.0, Db.Exec(db, "select PRICE from ITEM"));
        mapper.Action("update ITEM set NAME=@NAME where CODE=@CODE", new Item { CODE = "1" });
        Assert.Equal(1, mapper.Execute());
        // The unset NAME is bound as a database null, which clears the stored n1.
        Assert.Equal(DBNull.Value, Db.Exec(db, "select NAME from ITEM"));
    }

    [Fact]
    public void ActionBindsSqlServerDynParametersAndKeepsTheSqlAsWritten()
    {
        string db = NewDb(1);
        IDbMapper mapper = Db.SqlServer(db);
        IDbDynParameters parameters = new SqlServerDynParameters();
        parameters.Add("CODE", "1");
        // The literal's case must reach the database unchanged for mixedCase to read back.
        mapper.Action("update ITEM set NAME='mixedCase' where CODE=@CODE", parameters);
        Assert.Equal(1, mapper.Execute());
        Assert.Equal("mixedCase", Db.Exec(db, "select NAME from ITEM"));
        Assert.Equal("1", parameters.Get<string>("CODE"));
        Assert.Throws<ApplicationException>(() => parameters.Add("CODE", "2"));
        Assert.Throws<ApplicationException>(() => parameters.Get<string>("NONE"));
        // An Oracle parameter set is refused by the SQL Server mapper.
        Assert.Throws<ApplicationException>(() => mapper.Action("delete from ITEM", (IDbDynParameters)new OracleDynParameters()));
    }

    [Fact]
    public void ActionQueuesASelectForTheReadCalls()
    {
        IDbMapper mapper = Db.SqlServer(NewDb(2));
        mapper.Action("select CODE from ITEM where PRICE>@PRICE", new Item { PRICE = 2 });
        DataTable table = mapper.ExecuteQuery();
        // Prices are 1.5 and 2.5, so only code 2 is above 2.
        Assert.Equal("2", Assert.Single(table.Rows.Cast<DataRow>())["CODE"]);
        mapper.Action("select count(*) from ITEM where PRICE>@PRICE", new Item { PRICE = 1 });
        Assert.Equal(2, Convert.ToInt32(mapper.ExecuteScalar()));
        IDbDynParameters first = new SqlServerDynParameters();
        first.Add("CODE", "1");
        mapper.Action("select NAME from ITEM where CODE=@CODE", first);
        Assert.Equal("n1", mapper.ExecuteReader()["NAME"]);
        IDbDynParameters second = new SqlServerDynParameters();
        second.Add("CODE", "2");
        mapper.Action("select NAME from ITEM where CODE=@CODE", second);
        Assert.Equal("n2", mapper.ExecuteReader()["NAME"]);
        mapper.Action("delete from ITEM where CODE=@CODE", second);
        // Execute reports 1, so only the delete was queued as a write; the selects were not.
        Assert.Equal(1, mapper.Execute());
    }

    [Fact]
    public void QueryReadsTheRowsInEveryForm()
    {
        IDbMapper mapper = Db.SqlServer(NewDb(3));
        IDbQuery<Item> query = mapper.Query<Item>("select * from ITEM where PRICE>@PRICE", new Item { PRICE = 2 });
        Assert.Equal(2, query.Count);
        Assert.Equal("2", query.First.CODE);
        Assert.Equal("2,3", Codes(query.ToList()));
        Assert.Equal("2,3", Codes(query.ToList<Item>()));
        // A type the query was not built for cannot be mapped, even when it is a class.
        Assert.Throws<InvalidCastException>(() => query.ToList<SqlServerTests>());
        Assert.Equal("2,3", Codes(query));
        string names = "";
        foreach (DataRow r in (IEnumerable)query)
            names += r["NAME"] + ",";
        // As a plain IEnumerable the query yields DataRows rather than Items.
        Assert.Equal("n2,n3,", names);
        IEnumerator<Item> items = query.GetEnumerator<Item>();
        Assert.True(items.MoveNext());
        Assert.Equal(2.5, items.Current.PRICE);
        Assert.Equal(2, query.ToTable().Rows.Count);
    }

    [Fact]
    public void QueryLeavesNullColumnsAsConstructed()
    {
        string db = NewDb(0);
        Db.Exec(db, "insert into ITEM (CODE) values ('1');");
        IDbQuery<Item> query = Db.SqlServer(db).Query<Item>("select * from ITEM", null);
        Assert.Null(query.First.PRICE);
        // A null PRICE column leaves the nullable property null in both First and ToList.
        Assert.Null(query.ToList()[0].PRICE);
    }

    [Fact]
    public void PagingFollowsTheOrder()
    {
        IDbMapper mapper = Db.SqlServer(NewDb(7));
        IDbQuery<Item> query = mapper.Query<Item>("select * from ITEM", null);
        // Paging without an order is refused, on both Skip and Take.
        Assert.Throws<ApplicationException>(() => query.Skip(1));
        Assert.Throws<ApplicationException>(() => query.Take(1));
        Assert.Throws<ArgumentException>(() => query.OrderBy("PRICE;--", true));
        IDbQuery<Item> ordered = query.OrderBy("PRICE", false);
        // Descending prices give codes 7,6,5,…; Take(3) then Take(2) narrows to 7,6, so the later
        // Take wins.
        Assert.Equal("7,6", Codes(ordered.Take(3).Take(2).ToList()));
        Assert.Equal("6,5", Codes(ordered.Skip(1).Take(2).ToList()));
        // Count ignores the paging and reports all 7 rows.
        Assert.Equal(7, ordered.Count);
    }

    [Fact]
    public void DisposeRunsTheQueuedWrites()
    {
        string db = NewDb(0);
        using (IDbMapper mapper = Db.SqlServer(db))
        {
            mapper.Insert(new Item { CODE = "a" });
        }
        // Disposing the mapper ran the one queued insert.
        Assert.Equal(1L, Db.Exec(db, "select count(*) from ITEM"));
    }
}
