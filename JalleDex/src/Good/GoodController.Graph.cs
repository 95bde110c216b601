/*
 * Looks up goods records, filtered and paged, with their linked image records, and returns them
 * wrapped in a ResultMsg. Each goods row is left-joined to the image table once per image slot:
 * only the first slot when isGraphAll is 0, or all five otherwise. Any exception is caught and its
 * message returned in place of data.
 */
using JalleDex.Model;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.Token;
using System;
using System.Data;
using System.Linq;
using System.Web.Http;
using System.Data.SqlClient;
using Newtonsoft.Json;
using JalleDex.Log;

namespace JalleDex.Controllers.Good
{
    public partial class GoodController : MasterController
    {
        /// <summary>
        /// Optional filters are skipped when empty, and the ones given are combined with AND. A
        /// pageIndex or pageSize of 0 means "use the controller default".
        /// </summary>
        public ResultMsg GetGraph(string GoodsID, string GoodsNo, string GoodsName, string SearchMerger = "", int pageIndex = 0, int pageSize = 0, int isGraphAll = 0)
        {
            ResultMsg returnValue = new ResultMsg();
            try
            {
                dynamic data = null;
                // Starts as an empty array so the ID filter below always has an array to check,
                // even when no IDs were passed.
                string[] GoodsIds = new string[] { };
                if (pageIndex == 0)
                {
                    // Falls back to the controller's own pageIndex value.
                    pageIndex = this.pageIndex;
                }
                if (pageSize == 0)
                {
                    pageSize = this.pageSize;
                }

                if (!string.IsNullOrEmpty(GoodsID))
                {
                    // Entries are not trimmed, so each one must match GoodsID.ToString() exactly;
                    // "5, 6" yields " 6", which matches nothing.
                    GoodsIds = GoodsID.Split(',');
                }
                LogHelper.Default.WriteInfo($"开始执行图片信息查询");
                if (isGraphAll == 0)
                {
                    // Left join keeps goods with no first image, whose Graph fields come back
                    // null. WITH(NOLOCK) reads without shared locks, so rows that are still
                    // uncommitted may appear. SearchMerger matches either the number or the name.
                    data = sqlContext.db.Queryable<GoodsModel, GoodsGraphModel>((gm, ggm1) => new SqlSugar.JoinQueryInfos(SqlSugar.JoinType.Left, gm.Graph1 == ggm1.GraphID)).With("WITH(NOLOCK) ")
                        .WhereIF(!string.IsNullOrEmpty(GoodsID), gm => GoodsIds.Contains(gm.GoodsID.ToString()))
                        .WhereIF(!string.IsNullOrEmpty(GoodsNo), gm => gm.GoodsNo.Contains(GoodsNo))
                        .WhereIF(!string.IsNullOrEmpty(GoodsName), gm => gm.GoodsName.Contains(GoodsName))
                        .WhereIF(!string.IsNullOrEmpty(SearchMerger), gm => gm.GoodsNo.Contains(SearchMerger)||gm.GoodsName.Contains(SearchMerger)) 
                        .Select((gm, ggm1)=>new {gm.GoodsID,gm.GoodsNo,gm.GoodsName,GraphID1 = ggm1.GraphID,GraphName1 = ggm1.GraphName,Graph1 = ggm1.Graph})
                        .ToPageList(pageIndex, pageSize);
                }else{
                    // Five aliases of the same image table, one per Graph1 to Graph5 column, give
                    // GraphIDn/GraphNamen/Graphn fields for each slot.
                    data = sqlContext.db.Queryable<GoodsModel, GoodsGraphModel, GoodsGraphModel, GoodsGraphModel, GoodsGraphModel, GoodsGraphModel>((gm, ggm1, ggm2, ggm3, ggm4, ggm5) => new SqlSugar.JoinQueryInfos(
                        SqlSugar.JoinType.Left, gm.Graph1 == ggm1.GraphID,
                        SqlSugar.JoinType.Left, gm.Graph2 == ggm2.GraphID,
                        SqlSugar.JoinType.Left, gm.Graph3 == ggm3.GraphID,
                        SqlSugar.JoinType.Left, gm.Graph4 == ggm4.GraphID,
                        SqlSugar.JoinType.Left, gm.Graph5 == ggm5.GraphID
                        ))
                        .With("WITH(NOLOCK) ")
                        .WhereIF(!string.IsNullOrEmpty(GoodsID), gm => GoodsIds.Contains(gm.GoodsID.ToString()))
                        .WhereIF(!string.IsNullOrEmpty(GoodsNo), gm => gm.GoodsNo.Contains(GoodsNo))
                        .WhereIF(!string.IsNullOrEmpty(GoodsName), gm => gm.GoodsName.Contains(GoodsName))
                        .WhereIF(!string.IsNullOrEmpty(SearchMerger), gm => gm.GoodsNo.Contains(SearchMerger) || gm.GoodsName.Contains(SearchMerger))
                        .Select((gm, ggm1, ggm2, ggm3, ggm4, ggm5) => new { gm.GoodsID,gm.GoodsNo, gm.GoodsName, GraphID1 = ggm1.GraphID, GraphName1 = ggm1.GraphName, Graph1 = ggm1.Graph, GraphID2 = ggm2.GraphID, GraphName2 = ggm2.GraphName, Graph2 = ggm2.Graph, GraphID3 = ggm3.GraphID, GraphName3 = ggm3.GraphName, Graph3 = ggm3.Graph, GraphID4 = ggm4.GraphID, GraphName4 = ggm4.GraphName, Graph4 = ggm4.Graph, GraphID5 = ggm5.GraphID, GraphName5 = ggm5.GraphName, Graph5 = ggm5.Graph })
                        .ToPageList(pageIndex, pageSize);
                }
                LogHelper.Default.WriteInfo($"查询成功" );
                returnValue.Success = true;
                returnValue.Data = data;
                returnValue.Message = "查询成功";

            }
            catch (Exception ex)
            {
                returnValue.Success = false;
                // Data is set to an empty string rather than null, so callers see a non-null Data
                // even on failure.
                returnValue.Data = "";
                returnValue.Message = ex.Message;
            }

            return returnValue;
        }
    }
}
