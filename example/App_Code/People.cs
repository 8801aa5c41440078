using System.Data;
using System.Web;

// Hands the rows of App_Data/People.xml to the page's ObjectDataSource.
public class People
{
    public DataSet Select()
    {
        DataSet set = new DataSet();
        set.ReadXml(HttpContext.Current.Server.MapPath("~/App_Data/People.xml"));
        return set;
    }
}
