/*
 * Maps one ApiConfig table row through SqlSugar; ApiId is an identity primary key that the
 * database fills on insert.
 */
using System;
using SqlSugar;
namespace JalleDex.Model.Token
{
    [SugarTable("ApiConfig")]
    public class ApiConfigModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int ApiId { get; set; }

        public string ApiName { get; set; }

        public string ApiUrl { get; set; }

        public string ApiRemark { get; set; }

        public DateTime ApiCreateTime { get; set; }
    }
}
