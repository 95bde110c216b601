/*
 * Declares internal class WbSv, which has only an empty constructor.
 */
using System.Web.Services;
using System.Web.SessionState;
using System.Data.SqlClient;
using GarveVio;
using Carpa.Web.Script;

namespace GarveVio
{
    internal class WbSv
    {
        public WbSv()
        {
        }
    }
}
