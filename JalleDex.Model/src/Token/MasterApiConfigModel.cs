/*
 * Maps a MasterApiConfig row: a company with start and end dates; no property declares a key here.
 */
using System;
using SqlSugar;
namespace JalleDex.Model.Token
{
    [SugarTable("MasterApiConfig")]
    public class MasterApiConfigModel
    {
        public int MasterID { get; set; }

        public string CompanyId { get; set; }

        public string CompanyName { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }
}
