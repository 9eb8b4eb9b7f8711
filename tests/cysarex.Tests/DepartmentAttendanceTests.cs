/*
 * Tests department CRUD, DB.Where's clause building, and attendance listing with paging and
 * filters through DB and Run. It also tests the census, which counts people whose latest clock-in
 * follows their latest clock-out, grouped by position. Record inserts an attendance row and then
 * moves its create_at, so each test can place records at chosen times.
 */
using System;
using System.Collections;
using cysarex.Service;
using Newtonsoft.Json.Linq;
using Xunit;

public class DepartmentAttendanceTests : TestBase
{
    private static void Record(int personnel, int type, DateTime at)
    {
        // The new row's id is read back as the highest id, and then create_at is overwritten with
        // the given time.
        DB.Insert("attendance_record", new Hashtable { { "personnel_id", personnel }, { "sign_type", type } });
        int id = (int)Rows("attendance_record", " ORDER BY id DESC")[0]["id"];
        DB.Edit("attendance_record", "id", new Hashtable { { "id", id }, { "create_at", at.ToString("yyyy-MM-dd HH:mm:ss") } });
    }

    [Fact]
    public void DepartmentsAreAddedListedEditedAndDeleted()
    {
        Assert.Equal("添加成功", Run("Department", "Add", "{\"name\":\"3#办公室\",\"is_position\":0}")["msg"].ToString());
        Assert.Equal("添加失败,该值已存在", Run("Department", "Add", "{\"name\":\"3#办公室\",\"is_position\":0}")["msg"].ToString());
        Assert.Equal(1, (int)Run("Department", "Add", "{\"name\":\"3#办公室\",\"is_position\":1}")["code"]);
        Assert.Equal("参数缺失", Run("Department", "Add")["msg"].ToString());

        JArray list = (JArray)Run("Department", "Get")["data"];
        Assert.Equal(2, list.Count);
        // The stored name comes back as 3楼办公室 rather than the 3#办公室 that was sent.
        Assert.Equal("3楼办公室", list[0]["name"].ToString());

        Assert.Equal(1, (int)Run("Department", "Edit", "{\"id\":" + list[0]["id"] + ",\"name\":\"财务\"}")["code"]);
        // Delete accepts the id as a JSON string as well as a number.
        Assert.Equal(1, (int)Run("Department", "Delete", "{\"id\":\"" + list[1]["id"] + "\"}")["code"]);
        list = (JArray)Run("Department", "Get")["data"];
        Assert.Equal("财务", ((JObject)Assert.Single(list))["name"].ToString());
    }

    [Fact]
    public void WhereEscapesQuotesAndLeavesOutAbsentFieldsAndIsDeleted()
    {
        Hashtable data = new Hashtable { { "name", "O'Brien" }, { "sn", "1" } };

        // Only the like-fields present in data are used, so phone is dropped. The quote in O'Brien
        // is doubled, and " AND is_deleted = 0" is added by default.
        Assert.Equal(" WHERE name LIKE '%O''Brien%' AND is_deleted = 0", DB.Where(new Hashtable { { "like", "name,phone" } }, data));
        // Passing false leaves out the is_deleted term. An equal field gives "sn = '1' " with a
        // trailing space.
        Assert.Equal(" WHERE sn = '1' ", DB.Where(new Hashtable { { "equal", "sn" } }, data, false));
        // When none of the named fields are in data, the result is null, not an empty clause.
        Assert.Null(DB.Where(new Hashtable { { "equal", "ip" } }, data, false));
    }

    [Fact]
    public void AttendanceIsJoinedFilteredAndPagedNewestFirst()
    {
        int ann = AddPerson("Ann", "100"), bob = AddPerson("Bob", "200");
        Record(ann, 1, DateTime.Now.AddDays(-3));
        Record(ann, 2, DateTime.Now.AddHours(-1));
        Record(bob, 1, DateTime.Now.AddHours(-1));
        Record(ann, 1, DateTime.Now);

        JObject all = (JObject)Run("Attendance", "Get", "{\"page\":1,\"size\":2}")["data"];
        // There are four records at page size 2, so count is 4, total is 2 pages, and the page
        // holds 2 rows.
        Assert.Equal(new[] { 4, 2, 2 }, new[] { (int)all["count"], (int)all["total"], ((JArray)all["data"]).Count });
        // Newest first, Ann's record made just now leads the list.
        Assert.Equal(ann, (int)all["data"][0]["personnel_id"]);
        Assert.Equal("Ann", all["data"][0]["name"].ToString());

        // The date value is two dates joined by "' AND '". For example, if today were the 10th, it
        // would run from the 6th to the 8th, and only Ann's record from 3 days ago falls inside.
        string range = DateTime.Now.AddDays(-4).ToString("yyyy-MM-dd") + "' AND '" + DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
        JObject filtered = (JObject)Run("Attendance", "Get", "{\"page\":1,\"size\":10,\"name\":\"An\",\"sign_type\":1,\"a.create_at\":\"" + range + "\"}")["data"];
        Assert.Equal(1, (int)filtered["count"]);
        Assert.Equal("100", filtered["data"][0]["card_no"].ToString());
    }

    [Fact]
    public void PagesPastTheEndOrBelowOneAreClamped()
    {
        int ann = AddPerson("Ann");
        for (int i = 0; i < 5; i++)
            Record(ann, 1, DateTime.Now);

        // Five rows at size 2 make 3 pages. Page 9 is clamped to page 3, which holds only the
        // fifth row.
        JObject past = JObject.Parse(DB.Select("attendance_record", "id", " WHERE 1=1 ORDER BY id", 9, 2));
        // Page 0 is clamped to page 1, which starts with the first row.
        JObject below = JObject.Parse(DB.Select("attendance_record", "id", " WHERE 1=1 ORDER BY id", 0, 2));

        Assert.Equal(3, (int)past["page"]);
        Assert.Equal(5, (int)Assert.Single((JArray)past["data"])["id"]);
        Assert.Equal(1, (int)below["page"]);
        Assert.Equal(1, (int)below["data"][0]["id"]);
    }

    [Fact]
    public void CensusCountsPeopleWhoseLastInIsAfterTheirLastOutByPosition()
    {
        Run("Department", "Add", "{\"name\":\"电工\",\"is_position\":1}");
        Run("Department", "Add", "{\"name\":\"木工\",\"is_position\":1}");
        // The electrician department is added first, so it is rows[0].
        string electrician = Rows("department")[0]["id"].ToString(), carpenter = Rows("department")[1]["id"].ToString();
        int a = AddPerson("A", extra: "{\"position\":" + carpenter + "}");
        int b = AddPerson("B", extra: "{\"position\":" + electrician + "}");
        int c = AddPerson("C", extra: "{\"position\":" + electrician + "}");
        int d = AddPerson("D", extra: "{\"position\":" + electrician + "}");
        // A has a clock-in today and one yesterday with no clock-out, so A counts as a carpenter.
        Record(a, 1, DateTime.Today.AddHours(1));
        Record(b, 1, DateTime.Today.AddHours(1));
        // B goes in, out, then in again an hour later, so B's last in follows the last out and B
        // counts.
        Record(b, 2, DateTime.Today.AddHours(2));
        Record(b, 1, DateTime.Today.AddHours(3));
        Record(c, 1, DateTime.Today.AddHours(1));
        Record(d, 1, DateTime.Today.AddHours(1));
        // D's in and out share the same time, so the last in is not after the last out and D is
        // not counted. The electricians are therefore B and C, giving 2.
        Record(d, 2, DateTime.Today.AddHours(1));
        Record(a, 1, DateTime.Today.AddDays(-1));

        JArray census = (JArray)Run("Attendance", "Census")["data"];

        Assert.Equal("[{\"position\":\"电工\",\"number\":2},{\"position\":\"木工\",\"number\":1}]", census.ToString(Newtonsoft.Json.Formatting.None));
    }
}
