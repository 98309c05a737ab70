/*
 * Runs a console demo of the DbMapper library against an Oracle database. It registers the Oracle
 * client factory and opens one mapper inside a using block. It then inserts a linked Person,
 * Course and PersonCourse row under one seed key, checks each row, and updates the course. Last,
 * it reads the data back as a single object, as an ordered and paged joined sequence, as a count,
 * as a DataTable and as a List. Any exception is caught and only its message is printed.
 */
using DBMapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DbMapperTest
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                String seed=DateTime.Now.Ticks.ToString();
                // Takes the last eight digits of the tick count, so the value fits in an int. For
                // example, ticks ending in ...12345678 give the key 12345678. Seeding from the
                // clock gives each run a fresh key, so repeated runs don't insert duplicate
                // primary keys.
                int nseed=int.Parse(seed.Substring(seed.Length-8,8));
                
                // The provider must be registered with DbProviderFactories before CreateDbMapper
                // is called with the same invariant name.
                System.Data.Common.DbProviderFactories.RegisterFactory(DBMapper.DbMapper.PROVIDER_ORACLE, System.Data.OracleClient.OracleClientFactory.Instance);
                using (IDbMapper mapper = DBMapper.DbMapper.CreateDbMapper(DBMapper.DbMapper.PROVIDER_ORACLE, "Password=test;User ID=test;Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=localhost)(PORT=1521)))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=testdb)));"))
                {

                    #region 准备数据

                    {
                        // All three inserts share the seed value, so the PERSON_COURSE row links
                        // this person to this course, and the later joins can find them.
                        Person p1 = new Person();
                        p1.JLBH = nseed;
                        p1.NAME = "索额图";
                        p1.ADDRESS = "皇宫";
                        p1.AGE = 30;
                        p1.PNO = "zzzzzzzzzzzzzzzzz";
                        mapper.Insert(p1);

                        Course c1 = new Course();
                        c1.JLBH = nseed;
                        c1.NAME = "计算机科学与技术";
                        c1.TIME = DateTime.Now.ToString();
                        mapper.Insert(c1);

                        PersonCourse pc1 = new PersonCourse();
                        pc1.COUR_ID = nseed;
                        pc1.PERSON_ID = nseed;
                        mapper.Insert(pc1);

                        // The three Insert calls are followed by this Execute, and only after it
                        // do the queries below check that each row is there.
                        mapper.Execute(false);

                        // The anonymous-free parameter object supplies the value for the :JLBH
                        // bind variable. Only its JLBH is set.
                        if (mapper.Query<Person>("select * from Person where JLBH=:JLBH", new Person { JLBH = nseed }).Count > 0) Console.WriteLine("插入Person记录{0}成功", nseed);
                        if (mapper.Query<Course>("select * from Course where JLBH=:JLBH", new Course { JLBH = nseed }).Count > 0) Console.WriteLine("插入Course记录{0}成功", nseed);
                        if (mapper.Query<PersonCourse>("select * from PERSON_COURSE where PERSON_ID=:PERSON_ID", new PersonCourse { PERSON_ID = nseed }).Count > 0) Console.WriteLine("插入PersonCourse记录{0}成功", nseed);
                    }

                    #endregion

                    {
                        Console.WriteLine("");

                        Console.WriteLine("-----------------修改-----------------");

                        // Only JLBH and NAME are set here. JLBH carries [PrimaryKey] and matches
                        // the course inserted above.
                        mapper.Update<Course>(new Course
                        {
                            JLBH = nseed,
                            NAME = "计算机科学与技术（修正版）"
                        });

                        // The number returned by Execute is tested below. A message is printed
                        // only when it is above zero.
                        int execRet = mapper.Execute();

                        if (execRet > 0)
                        {
                            Console.WriteLine("插入Course记录{0}成功", nseed);
                        }
                    }

                    {
                        Console.WriteLine("");
                        Console.WriteLine("----------------单记录查询---------------");

                        // Here an anonymous object supplies the :JLBH parameter, where the queries
                        // above used an entity instance.
                        var p = mapper.Query<Person>("select * from Person where JLBH=:JLBH", new { JLBH = nseed }).First;
                        Console.WriteLine("{0} {1} {2} {3}", p.JLBH, p.NAME, p.PNO, p.ADDRESS);
                    }

                    {
                        Console.WriteLine("");
                        Console.WriteLine("--------foreach遍历结果集-------------");

                        // The select aliases columns such as PERSON#JLBH, and OrderBy is given
                        // that same alias string. The result is sorted by it, and at most five
                        // rows are enumerated.
                        foreach (Person p in mapper.Query<Person, Course, PersonCourse>(@"select P.JLBH PERSON#JLBH,P.NAME PERSON#NAME,P.PNO,P.ADDRESS,P.AGE,
                       C.NAME COURSE#NAME,C.TIME from PERSON P,COURSE C,PERSON_COURSE PC
                       where P.JLBH=PC.PERSON_ID and C.JLBH=PC.COUR_ID", null, null, null).OrderBy("PERSON#JLBH",true).Take(5))
                        {
                            Console.WriteLine("{0} {1} {2}", p.JLBH, p.NAME, p.PNO);
                        }
                    }

                    {
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("-------------------返回结果数量 Count属性-----------------");
                        int cnt=mapper.Query<Person>("select * from Person", null).Count;
                        Console.WriteLine(cnt.ToString());
                    }

                    {
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("--------------------多表查询----------------------");

                        // With a descending order, Skip(1).Take(5) drops the first row and keeps
                        // up to the next five. ToTable returns these as a DataTable whose columns
                        // are read by alias below.
                        DataTable dt = mapper.Query<object>(@"select P.JLBH PERSON#JLBH,P.NAME PERSON#NAME,P.PNO,P.ADDRESS,P.AGE,
                       C.NAME COURSE#NAME,C.TIME from PERSON P,COURSE C,PERSON_COURSE PC
                       where P.JLBH=PC.PERSON_ID and C.JLBH=PC.COUR_ID", null).OrderBy("PERSON#JLBH",false).Skip(1).Take(5).ToTable();


                        foreach (DataRow dr in dt.Rows)
                        {
                            Console.WriteLine("{0} {1} {2} {3} {4}",
                               dr["PERSON#JLBH"],
                                dr["PERSON#NAME"],
                                dr["COURSE#NAME"],
                                dr["TIME"],
                                dr["PNO"]
                                );
                        }
                    }

                    {
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("--------------------返回结果集----------------------");

                        // Skip(0) leaves the ordered sequence unchanged, so this list holds up to
                        // the first five persons by JLBH.
                        List<Person> lst = mapper.Query<Person>("select * from Person", null).OrderBy("JLBH",true).Skip(0).Take(5).ToList();


                        foreach (Person p in lst)
                        {
                            Console.WriteLine("{0} {1} {2} {3} {4}",p.JLBH,p.NAME,p.PNO,p.AGE,p.ADDRESS);
                        }


                    }
                     
                } // using(....)
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }


    /// <summary>
    /// Maps to the PERSON table through the explicit IDbTableNaming implementation, with JLBH
    /// marked as the key.
    /// </summary>
    internal class Person : IDbTableNaming
    {
        [PrimaryKey]
        public int JLBH { get; set; }
        public String NAME { get; set; }
        public String PNO { get; set; }
        public String ADDRESS { get; set; }
        public int AGE { get; set; }


        String IDbTableNaming.DBTableName
        {
            get { return "PERSON"; }
        }
    }


    /// <summary>
    /// Maps to the COURSE table. TIME is stored as the string form of DateTime.Now, not as a date
    /// value.
    /// </summary>
    internal class Course : IDbTableNaming
    {
        [PrimaryKey] 
        public int JLBH { get; set; }
        public String NAME { get; set; }
        public String TIME { get; set; }


        String IDbTableNaming.DBTableName
        {
            get { return "COURSE"; }
        }
    }

    /// <summary>
    /// Link row for PERSON_COURSE. It has no [PrimaryKey] member and joins PERSON_ID to Person.JLBH
    /// and COUR_ID to Course.JLBH.
    /// </summary>
    internal class PersonCourse : IDbTableNaming
    {
        public int PERSON_ID { get; set; }
        public int COUR_ID { get; set; }


        String IDbTableNaming.DBTableName
        {
            get { return "PERSON_COURSE"; }
        }

    }


}
