using System.Data;

namespace DB.Base.BIZ
{
    public class DataSetHelper
    {
        /// <summary>The distinct combinations of the given columns, as a new table.</summary>
        public DataTable SelectDistinct(DataTable parDT, string[] parColumns)
        {
            return new DataView(parDT).ToTable(true, parColumns);
        }
    }
}
