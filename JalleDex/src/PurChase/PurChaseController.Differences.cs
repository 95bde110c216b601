/*
 * Reports whether the first value differs from the product of the other two by more than 0.5 after
 * rounding.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.PD;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.PD.PD_Bill;
using Newtonsoft.Json;
using System;
using System.Web.Http;

namespace JalleDex.Controllers.PurChase
{
    public partial class PurChaseController : MasterController
    {
       public  bool GetDifferences(decimal? num0, decimal? num1, decimal? num2)
        {
            bool IsTrue = false;
            decimal num3;

            // A null factor makes the product null, which Convert.ToDecimal turns into 0.
            decimal a = Math.Round(Convert.ToDecimal(num1 * num2), 2);

            num3 = Math.Round(Convert.ToDecimal(num0 - a), 1);


            // Both bounds are exclusive: 10.56 minus 3 × 3.33 (9.99) rounds to 0.6 and returns
            // true, while a gap of exactly 0.5 returns false.
            if (num3 > Convert.ToDecimal(0.5) || num3 < Convert.ToDecimal(-0.5))
            {
                IsTrue = true;
            }

            return IsTrue;
        }
    }
}
