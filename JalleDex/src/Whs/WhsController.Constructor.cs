/*
 * Gives this partial controller a parameterless constructor that adds no setup beyond the implicit
 * MasterController base call.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Web.Http;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.AllotBill;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        public WhsController()
        {

        }
    }
}
