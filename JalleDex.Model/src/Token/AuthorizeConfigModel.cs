/*
 * Maps an AuthorizeConfig row linking a MasterID to an ApiId with an integer IsAllows value;
 * AuthorizeID is the identity key.
 */
using SqlSugar;
namespace JalleDex.Model.Token
{
    [SugarTable("AuthorizeConfig")]
    public class AuthorizeConfigModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int AuthorizeID { get; set; }

        public int MasterID { get; set; }

        public int ApiId { get; set; }

        public int IsAllows { get; set; }
    }
}
