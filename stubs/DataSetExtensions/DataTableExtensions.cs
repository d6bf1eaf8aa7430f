// Stand-in for System.Data.DataSetExtensions' DataTable.AsDataView, which Mono's build of that library
// throws PlatformNotSupportedException for. In the global namespace, it is the one DBComponent binds to.
using System.Data;

public static class DataTableExtensions
{
    public static DataView AsDataView(this DataTable table)
    {
        return new DataView(table);
    }
}
