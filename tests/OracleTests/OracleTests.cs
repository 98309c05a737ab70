using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using DBMapper;
using DbMapperTest;
using Xunit;

/// <summary>
/// The explicit DBTableName sends queries for this type to the PERSON table, but only through a
/// single nullable AGE property, so a null column can stay null.
/// </summary>
public class NullableAge : IDbTableNaming
{
    public int? AGE { get; set; }

    string IDbTableNaming.DBTableName
    {
        get { return "PERSON"; }
    }
}

public class OracleTests
{
    /// <summary>
    /// Each call names a new file, so tests never share rows.
    /// </summary>
    private static string NewDb()
    {
        return Db.Create(File.ReadAllText("schema.sql"));
    }

    [Fact]
    public void ProgramRunsItsRound()
    {
        // Deleting the file first means the program sees only the schema and the three seed rows
        // that Db.Exec writes next as one batch.
        File.Delete("testdb.db");
        Db.Exec("testdb", File.ReadAllText("schema.sql") + "insert into PERSON values (1, '甲', 'p1', 'a1', 20); insert into COURSE values (1, 'c1', 't1'); insert into PERSON_COURSE values (1, 1);");
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        // Console output is captured for comparison, and the finally block restores it even when
        // the program throws.
        Console.SetOut(output);
        try
        {
            Assembly.Load("DbMapperTest").EntryPoint.Invoke(null, new object[] { new string[0] });
        }
        finally
        {
            Console.SetOut(console);
        }
        string text = output.ToString();
        // n is the key the program gave its new Person, cut from the first line between its prefix
        // and the success word; a first line of 插入Person记录42成功 gives n = "42".
        string n = text.Substring("插入Person记录".Length, text.IndexOf("成功") - "插入Person记录".Length);
        string expected = string.Join(Environment.NewLine,
            "插入Person记录N成功", "插入Course记录N成功", "插入PersonCourse记录N成功", "",
            "-----------------修改-----------------", "插入Course记录N成功", "",
            "----------------单记录查询---------------", "N 索额图 zzzzzzzzzzzzzzzzz 皇宫", "",
            "--------foreach遍历结果集-------------", "1 甲 p1", "N 索额图 zzzzzzzzzzzzzzzzz", "", "",
            "-------------------返回结果数量 Count属性-----------------", "2", "", "",
            "--------------------多表查询----------------------", "1 甲 c1 t1 p1", "", "",
            "--------------------返回结果集----------------------", "1 甲 p1 20 a1", "N 索额图 zzzzzzzzzzzzzzzzz 30 皇宫", "");
        // Only the placeholders hold a capital N, so Replace puts n into each of them and the new
        // Person, Course and link rows must all share that key.
        Assert.Equal(expected.Replace("N", n), text);
        // The course row written under key n must end with the name from the program's update
        // step.
        Assert.Equal("计算机科学与技术（修正版）", Db.Exec("testdb", "select NAME from COURSE where JLBH=" + n));
    }

    [Fact]
    public void CreateGivesAnOracleMapperAndNullForAnotherProvider()
    {
        Assert.IsType<OracleDbMapper>(Db.Oracle(NewDb()));
        // An unknown provider name gives null instead of a mapper.
        Assert.Null(DbMapper.CreateDbMapper("Other.Provider", "Data Source=x"));
        // a SQL Server mapper leaves Oracle's :markers as they are
        Db.SqlServer(NewDb());
        Assert.Equal(0, Db.Oracle(NewDb()).Query<Person>("select * from PERSON where JLBH=:JLBH", new Person { JLBH = 1 }).Count);
    }

    [Fact]
    public void InsertWritesTheNonEmptyProperties()
    {
        string db = NewDb();
        IDbMapper mapper = Db.Oracle(db);
        mapper.Insert(new Person { JLBH = 7, NAME = "n", AGE = 3 });
        Assert.Equal(1, mapper.Execute(false));
        // PNO was never set, so it is stored as null and ifnull shows it: NAME n, PNO null and AGE
        // 3 read back as "n|null|3".
        Assert.Equal("n|null|3", Db.Exec(db, "select NAME || '|' || ifnull(PNO, 'null') || '|' || AGE from PERSON where JLBH=7"));
    }

    [Fact]
    public void UpdateSetsTheOtherPropertiesByKey()
    {
        string db = NewDb();
        Db.Exec(db, "insert into COURSE values (1, 'a', 't'); insert into COURSE values (2, 'b', 't');");
        IDbMapper mapper = Db.Oracle(db);
        mapper.Update(new Course { JLBH = 1, NAME = "z" });
        Assert.Equal(1, mapper.Execute());
        // Row 1 keeps TIME t, so the unset TIME is not written, and row 2 stays b t because the
        // update matched on JLBH only.
        Assert.Equal("z t,b t", Db.Exec(db, "select group_concat(NAME || ' ' || TIME) from (select * from COURSE order by JLBH)"));
    }

    [Fact]
    public void DeleteMatchesEveryNonEmptyProperty()
    {
        string db = NewDb();
        Db.Exec(db, "insert into PERSON_COURSE values (1, 1); insert into PERSON_COURSE values (1, 2);");
        IDbMapper mapper = Db.Oracle(db);
        mapper.Delete(new PersonCourse { PERSON_ID = 1, COUR_ID = 2 });
        Assert.Equal(1, mapper.Execute());
        // Only the row matching both properties, (1, 2), goes; (1, 1) is left, so one COUR_ID
        // remains.
        Assert.Equal("1", Db.Exec(db, "select group_concat(COUR_ID) from PERSON_COURSE"));
    }

    [Fact]
    public void ExecuteInATransactionRollsBackAllOnAFailure()
    {
        string db = NewDb();
        IDbMapper mapper = Db.Oracle(db);
        mapper.Insert(new Course { JLBH = 1, NAME = "a" });
        mapper.Insert(new Course { JLBH = 2, NAME = "b" });
        Assert.Equal(2, mapper.Execute(true));
        mapper.Insert(new Course { JLBH = 3, NAME = "c" });
        mapper.Insert(new Course { JLBH = 1, NAME = "d" });
        // Key 3 inserts, then the reused key 1 fails, so the transaction also rolls back course c
        // and only a and b remain.
        Assert.ThrowsAny<Exception>(() => mapper.Execute(true));
        Assert.Equal("a,b", Db.Exec(db, "select group_concat(NAME) from (select * from COURSE order by JLBH)"));
        // without a transaction, a write that ran before the failing one is not run again
        IDbMapper first = Db.Oracle(db), second = Db.Oracle(db);
        foreach (IDbMapper m in new[] { first, second })
        {
            m.Insert(new PersonCourse { PERSON_ID = 1, COUR_ID = 1 });
            m.Insert(new Course { JLBH = 1, NAME = "d" });
        }
        Assert.ThrowsAny<Exception>(() => first.Execute(false));
        // The second call throws again, so the failing Course insert is still queued after the
        // first failure.
        Assert.ThrowsAny<Exception>(() => first.Execute(false));
        Assert.ThrowsAny<Exception>(() => second.Execute());
        Assert.ThrowsAny<Exception>(() => second.Execute());
        // Each mapper queued one PERSON_COURSE row and called Execute twice, which leaves 2 rows
        // rather than 4.
        Assert.Equal(2L, Db.Exec(db, "select count(*) from PERSON_COURSE"));
    }

    [Fact]
    public void ActionBindsMarkersFromTheEntity()
    {
        string db = NewDb();
        Db.Exec(db, "insert into COURSE values (1, 'a', 't');");
        IDbMapper mapper = Db.Oracle(db);
        mapper.Action("update COURSE set NAME=:NAME where JLBH=:JLBH", new Course { JLBH = 1, NAME = "z" });
        Assert.Equal(1, mapper.Execute());
        Assert.Equal("z", Db.Exec(db, "select NAME from COURSE"));
        mapper.Action("update COURSE set TIME=:TIME where JLBH=:JLBH", new Course { JLBH = 1 });
        mapper.Action("insert into COURSE (JLBH,NAME) values (:JLBH,:NAME)", new Course { JLBH = 2, NAME = "y" });
        // The count is the sum over both queued actions: one update plus one insert.
        Assert.Equal(2, mapper.Execute());
        Assert.Equal(DBNull.Value, Db.Exec(db, "select TIME from COURSE where JLBH=1"));
        Assert.Equal("y", Db.Exec(db, "select NAME from COURSE where JLBH=2"));
    }

    [Fact]
    public void ActionBindsOracleDynParameters()
    {
        string db = NewDb();
        IDbMapper mapper = Db.Oracle(db);
        IDbDynParameters parameters = new OracleDynParameters();
        parameters.Add("JLBH", 5);
        parameters.Add("NAME", "mixedCase");
        mapper.Action("insert into COURSE (JLBH, NAME) values (:JLBH, :NAME)", parameters);
        Assert.Equal(1, mapper.Execute());
        Assert.Equal("mixedCase", Db.Exec(db, "select NAME from COURSE where JLBH=5"));
        Assert.Equal(5, parameters.Get<int>("JLBH"));
        Assert.Throws<ApplicationException>(() => parameters.Add("JLBH", 6));
        Assert.Throws<ApplicationException>(() => parameters.Get<int>("NONE"));
        // The cast picks the dynamic-parameter overload, and a SQL Server parameter set is refused
        // by the Oracle mapper.
        Assert.Throws<ApplicationException>(() => mapper.Action("delete from COURSE", (IDbDynParameters)new SqlServerDynParameters()));
    }

    [Fact]
    public void ActionQueuesASelectForTheReadCalls()
    {
        string db = NewDb();
        Db.Exec(db, "insert into PERSON (JLBH, NAME, AGE) values (1, 'a', 10); insert into PERSON (JLBH, NAME, AGE) values (2, 'b', 20);");
        IDbMapper mapper = Db.Oracle(db);
        mapper.Action("select NAME from PERSON where AGE>:AGE", new Person { AGE = 15 });
        DataTable table = mapper.ExecuteQuery();
        // Of the ages 10 and 20, only 20 is above 15, so the single row is b.
        Assert.Equal("b", Assert.Single(table.Rows.Cast<DataRow>())["NAME"]);
        mapper.Action("select count(*) from PERSON where AGE>:AGE", new Person { AGE = 5 });
        Assert.Equal(2, Convert.ToInt32(mapper.ExecuteScalar()));
        IDbDynParameters first = new OracleDynParameters();
        first.Add("JLBH", 1);
        mapper.Action("select NAME from PERSON where JLBH=:JLBH", first);
        Assert.Equal("a", mapper.ExecuteReader()["NAME"]);
        IDbDynParameters second = new OracleDynParameters();
        second.Add("JLBH", 2);
        mapper.Action("select NAME from PERSON where JLBH=:JLBH", second);
        // The second select returns b, so each read call uses the most recently queued select and
        // its own parameters.
        Assert.Equal("b", mapper.ExecuteReader()["NAME"]);
        mapper.Action("delete from PERSON where JLBH=:JLBH", second);
        // Execute reports 1, so none of the selects above stayed in the write queue.
        Assert.Equal(1, mapper.Execute());
    }

    [Fact]
    public void QueryMapsTableColumnsOntoTheirTypes()
    {
        string db = NewDb();
        Db.Exec(db, "insert into PERSON (JLBH, NAME) values (1, 'p'); insert into PERSON (JLBH, NAME) values (2, 'c');"
            + "insert into COURSE values (1, 'c', 't'); insert into PERSON_COURSE values (1, 1); insert into PERSON_COURSE values (2, 1);");
        IDbMapper mapper = Db.Oracle(db);
        // a queued write outlives the reads below
        mapper.Insert(new Course { JLBH = 2, NAME = "q" });
        // :COURSE#NAME takes the Course's NAME, not the Person's
        IDbQuery<Person> query = mapper.Query<Person, Course>(@"select P.JLBH PERSON#JLBH, P.NAME PERSON#NAME, C.NAME COURSE#NAME, C.TIME
            from PERSON P, COURSE C, PERSON_COURSE PC where P.JLBH=PC.PERSON_ID and C.JLBH=PC.COUR_ID and P.NAME=:COURSE#NAME", new Person { NAME = "p" }, new Course { NAME = "c" });
        // P.NAME is compared with c, the Course entity's NAME, so only person 2 (named c, linked
        // to course 1) matches.
        Assert.Equal(1, query.Count);
        Assert.Equal("2 c", string.Join(",", query.ToList().Select(p => p.JLBH + " " + p.NAME)));
        // The COURSE#-prefixed column and the unprefixed TIME fill Course, giving "c t".
        Assert.Equal("c t", string.Join(",", query.ToList<Course>().Select(c => c.NAME + " " + c.TIME)));
        // PersonCourse is not one of the query's types, so mapping to it fails.
        Assert.Throws<InvalidCastException>(() => query.ToList<PersonCourse>());
        foreach (Person p in query)
            Assert.Equal(2, p.JLBH);
        foreach (DataRow r in (IEnumerable)query)
            Assert.Equal(2L, r["PERSON#JLBH"]);
        IEnumerator<Course> courses = query.GetEnumerator<Course>();
        Assert.True(courses.MoveNext());
        Assert.Equal("c", courses.Current.NAME);
        Assert.Equal("c", query.ToTable().Rows[0]["COURSE#NAME"]);
        // An anonymous object also serves as the source of marker values.
        Assert.Equal("p", mapper.Query<Person>("select * from PERSON where JLBH=:JLBH", new { JLBH = 1 }).First.NAME);
        Assert.Equal(1, mapper.Query<Person>("select * from PERSON where JLBH in (:JLBH)", new Person { JLBH = 1 }).Count);
        Assert.Equal(1, mapper.Execute());
    }

    [Fact]
    public void QueryLeavesNullColumnsAsConstructed()
    {
        string db = NewDb();
        Db.Exec(db, "insert into PERSON (JLBH, NAME) values (1, 'p'); insert into PERSON (JLBH, AGE) values (2, 20);");
        IDbMapper mapper = Db.Oracle(db);
        IDbQuery<Person> query = mapper.Query<Person>("select * from PERSON", null);
        // Rows come back in insert order, so First is person 1, whose null AGE leaves the int
        // property at its default of 0.
        Assert.Equal(0, query.First.AGE);
        Assert.Equal(0, query.ToList()[0].AGE);
        // a nullable property takes a number of another type
        Assert.Equal(20, mapper.Query<NullableAge>("select AGE from PERSON where JLBH=2", null).ToList()[0].AGE);
    }

    [Fact]
    public void PagingGivesNewQueries()
    {
        string db = NewDb();
        Db.Exec(db, string.Concat(Enumerable.Range(1, 5).Select(i => "insert into PERSON (JLBH) values (" + i + ");")));
        IDbMapper mapper = Db.Oracle(db);
        IDbQuery<Person> query = mapper.Query<Person>("select * from PERSON", null);
        IDbQuery<Person> ordered = query.OrderBy("JLBH", false);
        // Descending keys run 5,4,3,2,1; skipping one and taking two gives 4,3.
        Assert.Equal("4,3", string.Join(",", ordered.Skip(1).Take(2).ToList().Select(p => p.JLBH)));
        Assert.Equal(5, ordered.Count);
        // Both counts are 5, so paging leaves Count alone and OrderBy returns a new query without
        // changing the old one.
        Assert.Equal(5, query.Count);
        // A column name holding other text such as ;-- is refused before any SQL runs.
        Assert.Throws<ArgumentException>(() => query.OrderBy("JLBH;--", true));
    }

    [Fact]
    public void DisposeRunsTheQueuedWrites()
    {
        string db = NewDb();
        using (IDbMapper mapper = Db.Oracle(db))
        {
            mapper.Insert(new Course { JLBH = 1, NAME = "a" });
            mapper.Insert(new Course { JLBH = 2, NAME = "b" });
        }
        // Disposing the mapper ran both queued inserts without any Execute call.
        Assert.Equal(2L, Db.Exec(db, "select count(*) from COURSE"));
        using (IDbMapper mapper = Db.Oracle(db))
        {
            for (int i = 3; i <= 5; i++)
                mapper.Insert(new Course { JLBH = i, NAME = "c" });
        }
        // Three more inserts on dispose bring the total from 2 to 5.
        Assert.Equal(5L, Db.Exec(db, "select count(*) from COURSE"));
    }
}
