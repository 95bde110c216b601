/*
 * Returns one page of serial-number stock records with their goods, warehouse, warehouse position
 * and two optional property details. Results can be filtered by a comma-separated list of goods
 * IDs and by part of a serial number. Any exception is reported inside the returned ResultMsg
 * rather than thrown.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace JalleDex.Controllers.BasicData
{
    /// <summary>
    /// 基础数据
    /// </summary>
    public partial class BasicController: MasterController
    {
        /// <summary>
        /// 序列号库存查询
        /// </summary>
        /// <param name="GoodsID">产品id</param>
        /// <param name="Serial">序列号</param>
        /// <param name="pageIndex">第几页</param>
        /// <param name="pageSize">一页几条数据</param>
        /// <returns></returns>
        public ResultMsg GetGoodsSerial(string GoodsID, string Serial, int pageIndex = 0, int pageSize = 0)
        {
            var resultJson = new ResultMsg();
            try
            {
                //需要查询的产品ID集合
                string[] GoodsIds = new string[] { };
                // When GoodsID is null or empty the array stays empty, and the WhereIF below skips
                // the goods filter. "12,34" splits into "12" and "34". Spaces are not trimmed, so
                // "12, 34" yields " 34", which matches no goods ID.
                if (!string.IsNullOrEmpty(GoodsID))
                {
                    GoodsIds = GoodsID.Split(',');
                }
                //当前页数
                if (pageIndex == 0)
                {
                    // Zero means the caller gave no value, so the controller's default is used.
                    // Negative values are passed on unchanged.
                    pageIndex = this.pageIndex;
                }
                //每页几行
                if (pageSize == 0)
                {
                    pageSize = this.pageSize;
                }
                LogHelper.Default.WriteInfo("开始执行序列号库存查询");
                // The inner joins drop serial rows whose goods, warehouse or position row is
                // missing. The left joins keep rows that have no property, leaving those property
                // fields null. NoLock reads without shared locks, so uncommitted rows may appear.
                // The serial filter matches any substring.
                var result = sqlContext.db.Queryable<GoodsSerialModel, GoodsModel, WhsModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((gs, gm, wm, wp1, gp1, gp2) => new JoinQueryInfos(
                JoinType.Inner, gs.GoodsID == gm.GoodsID,
                JoinType.Inner, gs.WhsID == wm.WhsID,
                JoinType.Inner, gs.WhsPtID == wp1.WhsPtID,
                JoinType.Left, gs.Ppt1ID == gp1.Ppt1ID,
                JoinType.Left, gs.Ppt2ID == gp2.Ppt2ID)).With(SqlWith.NoLock).
                    WhereIF(!string.IsNullOrEmpty(GoodsID),(gs, gm )=> GoodsIds.Contains(gm.GoodsID.ToString())).
                                    WhereIF(!string.IsNullOrEmpty(Serial),(gs, gm )=> gs.Serial.Contains(Serial)).
                Select((gs, gm, wm, wp1, gp1, gp2) => new { GoodsID = gm.GoodsID, GoodsNo = gm.GoodsNo, GoodsName = gm.GoodsName,
                    WhsID=wm.WhsID,WhsNO = wm.WhsNO, WhsName = wm.WhsName ,
                    WhsPtID= wp1.WhsPtID, WhsPtNO= wp1.WhsPtNO, WhsPtName = wp1.WhsPtName,
                Ppt1ID = gp1.Ppt1ID, PptNO1= gp1.PptNO, Value1=gp1.Value,
                Ppt2ID = gp2.Ppt2ID, PptNO2= gp2.PptNO, Value2 = gp2.Value,
                Serial= gs.Serial,gs.CostPrice, gs.InTime,gs.InBTypeID,gs.OutTime,gs.OutBTypeID,
                    gs.Remark,gs.Flag,gs.BatchNumber,gs.ProductDate,gs.EndDate}).ToPageList(pageIndex,pageSize);
                LogHelper.Default.WriteInfo("查询成功");
                resultJson.Success = true;
                resultJson.Data = result;
                resultJson.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Data becomes an empty string, so callers must check Success before reading Data
                // as a list.
                resultJson.Success = false;
                resultJson.Data = "";
                resultJson.Message = ex.Message;
            }

            return resultJson;
        }
    }
}
