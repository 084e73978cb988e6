using System;
using System.Diagnostics;
using Bravibex.Data;
using SqlKata;
using Xunit;

namespace Bravibex.Tests
{
    /// <summary>
    /// There is no SQL Server here: the class is followed up to the connection it can't open.
    /// </summary>
    public class SqlTests
    {
        [Fact]
        public void AMissingServerIsUnavailableAndReadsAndWritesThrow()
        {
            SqlDataBase database = new SqlDataBase("127.0.0.1,1", "Devices", 2);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.False(database.IsAvailable);
            Assert.True(watch.Elapsed.TotalSeconds < 10);
            Query query = new Query("Devices").Where("SerialNumber", "SN1");
            Assert.ThrowsAny<Exception>(() => database.GetDataList(query));
            Assert.ThrowsAny<Exception>(() => database.WriteData(new object(), query));
            Assert.ThrowsAny<Exception>(() => database.GetDataBaseList());
        }
    }
}
