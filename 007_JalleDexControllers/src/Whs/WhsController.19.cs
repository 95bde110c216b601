using JalleDex.IService.Whs;
using Newtonsoft.Json;
using System.Net.Http;
using System.Web.Http;
using JalleDex.Utility;
using JalleDex.Log;
using JalleDex.Model.Base_SetUp;
using JalleDex.Code;
using JalleDex.Code.Commone;
using JalleDex.Code.Extensions;
using JalleDex.DbModel;
using JalleDex.IService.BD;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Web.Controller;
using JalleDex.Model.AllotBill;
using CarpaDAL;
using JalleDex.Model.QRBIll;
using JalleDex.Model.StatisticalReport;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// Sets up nothing itself; with no explicit base call, MasterController's parameterless
        /// constructor runs first, so any shared setup happens there.
        /// </summary>
        public WhsController()
        {

        }
    }
}
