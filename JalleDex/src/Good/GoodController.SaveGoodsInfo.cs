/*
 * Three POST endpoints validate a goods payload, fill defaults for missing values, and pass it to
 * GoodService only if no validation message was collected. Each endpoint follows the same path: it
 * reads the caller from the Authorization header and writes every problem into one StringBuilder.
 * For each price row it checks that a stored price row already exists for that goods ID and unit.
 * A non-empty message skips the save and becomes the response text. The full-goods endpoint also
 * re-compresses the first detail image into a per-company monthly folder after saving. Every
 * endpoint catches exceptions into the response message and logs the response as JSON before
 * returning it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using D9.Services.Service;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace JalleDex.Controllers.Good
{
    public partial class GoodController : MasterController
    {
        #region 保存商品数据
        /// <summary>
        /// 保存和编辑商品
        /// </summary>
        /// <param name="model">参数信息</param>
        /// <returns>商品保存数据结果</returns>
        [Route("SaveGoodsInfo"), HttpPost]
        public QueryResultModel<GoodViewModel> SaveGoodsInfo([FromBody]GoodsInfoModel model)
        {
            // Success starts false and is set to true only in the branch where the service reports
            // a successful save, so every early failure returns false.
            var retModel = new QueryResultModel<GoodViewModel>();
            retModel.Success = false;
            try
            {
                // The child lists are read once into locals so the validation loops below can
                // stamp keys and defaults onto the same objects that are later passed to
                // SaveGoodInfo.
                var goods = model.Goods;
                var goodsPrices = model.GoodsPrices;
                var goodsBarCodes = model.GoodsBarCodes;
                var goodsGraphs = model.GoodGraphs;
                var goodsUnitJoins = model.GoodsUnitJoins;
                var goodsStorageSections = model.GoodsStorageSections;

                #region 验证参数

                // All validation failures are collected here rather than returned at once, so one
                // response can report every bad field and row together.
                var msg = new StringBuilder(); //错误信息
                // The token's user supplies the CompanyId stamped onto barcode and storage rows
                // and used to build the image folder paths.
                var user = BaseToken.GetUserinfoByToken(Request.Headers.Authorization.Parameter);
                // A failed login check only appends a message; it blocks the save through the
                // empty-message test further down rather than by returning early.
                if (!CheckToken.CheckLogin(LoginToken))
                {
                    msg.Append("用户没有登录");
                }
                // Whatever this check does with a bad token, any exception it raises lands in the
                // catch below and becomes the response message.
                CheckToken.ValidateToken(Request.Headers.Authorization.Parameter);

                //商品基本信息判断
                goods.Bakd1 = string.IsNullOrWhiteSpace(goods.Bakd1) ? "" : goods.Bakd1;
                if (goods == null)
                {
                    msg.Append("请完善商品基本信息;");
                }
                // GoodsName and GoodsTypeID are the only base fields that are required here; the
                // other goods fields pass through to the service as sent.
                if (string.IsNullOrEmpty(goods.GoodsName))
                {
                    msg.Append("商品名称不能为空;");
                }
                // This is a null test only, so a type ID of 0 passes.
                if (goods.GoodsTypeID == null)
                {
                    msg.Append("商品分类ID不能为空;");
                }

                //价格单位
                if (goodsPrices == null || goodsPrices.Count == 0)
                {
                    msg.Append("请完善商品价格信息;");
                }
                else
                {
                    // The counter is incremented before it is read, so the first row's message is
                    // labelled 【2】 and the second 【3】.
                    int priceCount = 1;
                    goodsPrices.ForEach(item =>
                    {
                        StringBuilder itemMsg = new StringBuilder();
                        priceCount++;
                        // Each price row is tied to the goods being saved by copying goods.GoodsID
                        // onto it, overriding any GoodsID the client sent.
                        item.GoodsID = goods.GoodsID;
                        // A unit ID is rejected if it is null or 0.
                        if (item.UnitID == null || item.UnitID == 0)
                        {
                            itemMsg.Append("单位ID不能为空;");
                        }

                        // The stored row must already exist. This left-joins stored price rows to
                        // goods, filters on this goods ID and unit ID, and uses a NOLOCK hint so
                        // the read does not wait on other writers' locks. An empty result means
                        // the unit has no price row for this goods yet and gives an error.
                        if (
                            sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>(
                                    (gp, gd) => new JoinQueryInfos(JoinType.Left, gp.GoodsID == gd.GoodsID))
                                .With(SqlWith.NoLock)
                                .Where((gp, gd) => gd.GoodsID == goods.GoodsID && gp.UnitID == item.UnitID)
                                .Select((gp, gd) => gp.GoodsID).ToList().Count == 0)
                        {
                            itemMsg.Append("未获取到商品单位价格信息");
                        }
                        if (string.IsNullOrEmpty(item.Unit))
                        {
                            itemMsg.Append("商品计量单位名称不能为空;");
                        }
                        // Null text and price slots are normalised to empty string or 0, so the
                        // service gets fully populated rows without doing its own null checks.
                        item.BarCode = item.BarCode == null ? "" : item.BarCode;
                        item.Price1 = item.Price1 == null ? 0 : item.Price1;
                        item.Price2 = item.Price2 == null ? 0 : item.Price2;
                        item.Price3 = item.Price3 == null ? 0 : item.Price3;
                        item.Price4 = item.Price4 == null ? 0 : item.Price4;
                        item.Price5 = item.Price5 == null ? 0 : item.Price5;
                        item.Price6 = item.Price6 == null ? 0 : item.Price6;
                        item.Price7 = item.Price7 == null ? 0 : item.Price7;
                        item.Price8 = item.Price8 == null ? 0 : item.Price8;
                        item.Price9 = item.Price9 == null ? 0 : item.Price9;
                        item.Price10 = item.Price10 == null ? 0 : item.Price10;
                        item.Price11 = item.Price11 == null ? 0 : item.Price11;
                        item.Price12 = item.Price12 == null ? 0 : item.Price12;
                        item.Price13 = item.Price13 == null ? 0 : item.Price13;
                        item.Price14 = item.Price14 == null ? 0 : item.Price14;
                        item.Price15 = item.Price15 == null ? 0 : item.Price15;
                        item.Price16 = item.Price16 == null ? 0 : item.Price16;
                        item.Price17 = item.Price17 == null ? 0 : item.Price17;
                        item.Price18 = item.Price18 == null ? 0 : item.Price18;
                        item.Price19 = item.Price19 == null ? 0 : item.Price19;
                        item.Price20 = item.Price20 == null ? 0 : item.Price20;
                        // Every submitted price row is marked with Stt = true, whether or not it
                        // passed validation.
                        item.Stt = true;
                        // Row errors are prefixed with the row label, giving for example
                        // 商品单位价格信息第:【2】条:单位ID不能为空; for a bad first row.
                        if (itemMsg.ToString() != "")
                        {
                            msg.Append("商品单位价格信息第:【" + priceCount + "】条:" + itemMsg);
                        }
                    });
                }

                //条码判断
                if (goodsBarCodes == null)
                {
                    msg.Append("商品条码信息不能为空;");
                }
                else
                {
                    // This counter also starts at 1 and is incremented before use, so barcode rows
                    // are numbered from 【2】. A null list is an error, but an empty list passes and
                    // no rows are checked.
                    int barCount = 1;
                    goodsBarCodes.ForEach(item =>
                    {
                        StringBuilder itemMsg = new StringBuilder();
                        barCount++;
                        item.GoodsID = goods.GoodsID;
                        // Barcode rows take the goods ID and the token user's CompanyId,
                        // overriding client values.
                        item.CompanyID = user.CompanyId;
                        // A base unit ID is rejected if it is null, 0 or negative.
                        if (item.BaseUnitID == null || item.BaseUnitID <= 0)
                        {

                            itemMsg.Append("商品单位ID不能为空;");
                        }
                        // This is an exact comparison with the empty string, so a null
                        // GoodsBarCode does not produce this message.
                        if (item.GoodsBarCode == "")
                        {
                            itemMsg.Append("条形码不能为空;");

                        }
                        // Length, width and height are required only when the goods has
                        // IsCalculateCube set to true; null or false skips all three checks.
                        if (goods.IsCalculateCube != null && (bool)goods.IsCalculateCube)
                        {
                            if (item.UnitLength == null)
                            {
                                itemMsg.Append("单位长度不能为;");
                            }
                            if (item.UnitWidth == null)
                            {
                                itemMsg.Append("单位宽度不能为空;");
                            }
                            if (item.UnitHeight == null)
                            {
                                itemMsg.Append("单位高度不能为空;");
                            }
                        }
                        // Collapses the nullable flag to a plain false or true: null and false
                        // become false, and true stays true.
                        item.IsDefault = item.IsDefault == null || item.IsDefault == false ? false : true;
                        // Wldh becomes an empty string when null, and the point, volume and weight
                        // values become 0.
                        item.Wldh = item.Wldh == null ? "" : item.Wldh;
                        item.Point = item.Point == null ? 0 : item.Point;
                        item.Point2 = item.Point2 == null ? 0 : item.Point2;
                        item.Point3 = item.Point3 == null ? 0 : item.Point3;
                        item.Point4 = item.Point4 == null ? 0 : item.Point4;
                        item.Point5 = item.Point5 == null ? 0 : item.Point5;
                        item.Point6 = item.Point6 == null ? 0 : item.Point6;
                        item.Volume = item.Volume == null ? 0 : item.Volume;
                        item.Weight = item.Weight == null ? 0 : item.Weight;
                        item.GoodsWeight = item.GoodsWeight == null ? 0 : item.GoodsWeight;
                        // Barcode row errors use the same label-plus-message format as the price
                        // rows.
                        if (itemMsg.ToString() != "")
                        {
                            msg.Append("商品条形码信息第:【" + barCount + "】条:" + itemMsg);
                        }

                    });

                }
                //库位的库位ID
                if (goodsStorageSections != null)
                {
                    // Storage sections are optional: a null list skips this block, but any row
                    // that is present must carry both IDs.
                    int goodsStorageSectionsCount = 1;
                    goodsStorageSections.ForEach(item =>
                    {
                        StringBuilder itemMsg = new StringBuilder();
                        goodsStorageSectionsCount++;
                        item.GoodsID = goods.GoodsID;
                        item.CompanyID = user.CompanyId;
                        // Warehouse and storage section IDs are each rejected when null or 0. Both
                        // checks run, so one row can report two messages.
                        if (item.WarehouseID == null || item.WarehouseID == 0)
                        {
                            itemMsg.Append("库位的仓库ID不能为空;");
                        }
                        if (item.StorageSectionID == null || item.StorageSectionID == 0)
                        {
                            itemMsg.Append("库位ID不能为空;");
                        }
                        // Storage row errors use the same row-numbering scheme, starting from 【2】.
                        if (itemMsg.ToString() != "")
                        {
                            msg.Append("商品库位信息第:【" + goodsStorageSectionsCount + "】条:" + itemMsg);
                        }
                    });
                }

                #endregion

                #region 保存数据



                // The service is called only when no message at all was collected, including the
                // not-logged-in message.
                if (msg.ToString() == "")
                {
                    // Goods, price, barcode and storage rows have been stamped and defaulted
                    // above. The graph and unit-join lists are passed exactly as received.
                    var goodResult = new GoodService().SaveGoodInfo(goods, goodsPrices, goodsBarCodes, goodsGraphs,
                        goodsUnitJoins, goodsStorageSections, user);
                    // On failure, the service's own message is returned and no image work or mall
                    // update happens.
                    if (goodResult.Success)
                    {
                        retModel.msg = "保存成功";
                        //处理商品详情图
                        if (goodsGraphs != null && goodsGraphs.Count > 0)
                        {
                            // Only the first entry in the graph list is processed. FilePath is the
                            // virtual root under which each company has its own folder.
                            string filepath = IConfigurationHelper.GetConfigString("FilePath");
                            // Images are grouped into a monthly subfolder named by year and month
                            // digits, so each calendar month gets a new folder.
                            string specialpath = DateTime.Now.ToString("yyyyMM");
                            //获取图片实际服务器的实际地址
                            string imgHost = IConfigurationHelper.GetConfigString("ImgHost");
                            // The configured ImgHost prefix is removed from the client URL,
                            // leaving a server-relative path. A blank URL becomes an empty string.
                            string url = goodsGraphs[0].UrlHttp;
                            url = String.IsNullOrWhiteSpace(url) ? "" : url.Replace(imgHost, "");

                            // With FilePath "~/files/" and CompanyId 7, the destination folder is
                            // "~/files/7/" followed by the month folder.
                            string savePath = string.Format("{0}{1}/{2}", filepath, user.CompanyId, specialpath);
                            // No separator is inserted between the company ID and url, so the
                            // stripped URL must start with "/": "/a/b.jpg" gives
                            // "~/files/7/a/b.jpg".
                            string srcPath = string.Format("{0}{1}{2}", filepath, user.CompanyId, url);
                            //检查save目录是否存在，若不存在，创建目录
                            string physsavePath = HttpContext.Current.Server.MapPath(savePath);
                            if (!Directory.Exists(physsavePath))
                                Directory.CreateDirectory(physsavePath);


                            // Removing the dashes from a GUID gives a 32-character hex name. The
                            // extension is taken from the first graph's FileName, not from its
                            // URL.
                            string picname = Guid.NewGuid().ToString().Replace("-", "");
                            string destPath = savePath + "/" + picname + Path.GetExtension(goodsGraphs[0].FileName);

                            // The company root is resolved to a full physical path ending in
                            // exactly one separator. This keeps the prefix test below from
                            // matching a sibling folder, such as company 70 when the root is
                            // company 7.
                            string physBasePath = Path.GetFullPath(HttpContext.Current.Server.MapPath(
                                    string.Format("{0}{1}", filepath, user.CompanyId)))
                                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            // GetFullPath collapses any ".." segments in the source path before it
                            // is compared with the company root.
                            string physSrcPath = Path.GetFullPath(HttpContext.Current.Server.MapPath(srcPath));

                            // Compression runs only if the resolved source file lies under the
                            // caller's company folder. If the source lies elsewhere or Compress
                            // returns false, msg stays 保存成功 and the client keeps its old URL.
                            if (physSrcPath.StartsWith(physBasePath, StringComparison.OrdinalIgnoreCase) &&
                                PictureUtils.Compress(physSrcPath,
                                HttpContext.Current.Server.MapPath(destPath)))
                            {
                                //变更地址返回给客户端
                                retModel.msg = imgHost + destPath;
                            }
                        }
                        // Success is set even when the image step did not replace the URL, because
                        // the goods data itself has already been saved.
                        retModel.Success = true;
                        //处理P9 微信商城商品数据 如果该公司开通商城那么P9微信商城对应的商品数据需要强制更新
                        new GoodService().UpdateP9WxGood(goodResult.Model.ID, user.CompanyId);
                    }
                    else
                    {
                        // A failed save returns the service's message unchanged, and Success stays
                        // false.
                        retModel.msg = goodResult.msg;
                    }
                }
                else
                {
                    // Validation messages are concatenated with no separator other than the
                    // semicolons inside each message.
                    retModel.msg = msg.ToString();
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null goods object or a missing Authorization
                // header, is returned as its message text with Success false.
                retModel.msg = ex.Message.ToString();
            }
            // Logging runs outside the try, so success, validation failure and exception responses
            // are all written. Ignoring reference loops stops a cyclic Model from making
            // serialisation throw.
            LogHelper.Debug(JsonConvert.SerializeObject(retModel, new JsonSerializerSettings()
            {
                ReferenceLoopHandling =
                    ReferenceLoopHandling.Ignore
            }));
            return retModel;
        }

        /// <summary>
        /// 保存和编辑商品
        /// </summary>
        [Route("SaveGoodsInfoInCfgPrice"), HttpPost]
        public QueryResultModel<goodsBaseQueryResultDto> SaveGoodsInfoInCfgPrice([FromBody]GoodsPriceRequest param)
        {
            // This endpoint changes only configured prices for a goods record fetched by ID,
            // rather than saving the full goods payload.
            QueryResultModel<goodsBaseQueryResultDto> retModel = new QueryResultModel<goodsBaseQueryResultDto>();
            retModel.Success = false;
            try
            {
                // The token user is passed to SaveCfgGoodsPice_v2 as the acting user.
                BaseToken user = BaseToken.GetUserinfoByToken(Request.Headers.Authorization.Parameter);
                #region 验证参数
                StringBuilder msg = new StringBuilder(); //错误信息

                // As in SaveGoodsInfo, a failed login check only adds a message, and the save is
                // then skipped by the empty-message test.
                if (!CheckToken.CheckLogin(LoginToken))
                {
                    msg.Append("用户没有登录");
                }
                // Any exception from token validation becomes the response message in the catch
                // block.
                CheckToken.ValidateToken(Request.Headers.Authorization.Parameter);

                //商品基本信息判断
                var goods = Carpa.Web.CarpaWebClient.GetData<GoodsModel>("api/GoodsModel/GetCarpaProduceDataForP9CfgPrice/" + param.GoodsID)[0];

                // The goods record comes from the Carpa call above, and only its first entry is
                // used. Price edits are rejected unless AllowChangePrice is explicitly true; null
                // counts as forbidden.
                if (goods.AllowChangePrice == null || goods.AllowChangePrice == false)
                {
                    msg.Append("当前商品禁止修改价格！");
                }
                // Only the submitted cfgPrices are validated. The goods record itself comes from
                // the remote call, not from the client.
                List<GoodsPriceModel> cfgPrices = param.cfgPrices;

                //价格单位
                if (cfgPrices == null || cfgPrices.Count == 0)
                {
                    msg.Append("请完善商品价格信息;");
                }
                else
                {
                    // Price rows are numbered from 【2】 because the counter is incremented before
                    // it is read.
                    int priceCount = 1;

                    cfgPrices.ForEach(item =>
                        {
                            StringBuilder itemMsg = new StringBuilder();
                            priceCount++;
                            // Rows are tied to the fetched goods ID, not to whatever ID the client
                            // put on each row.
                            item.GoodsID = goods.GoodsID;
                            if (item.UnitID == null || item.UnitID == 0)
                            {
                                itemMsg.Append("单位ID不能为空;");
                            }

                            // The same existence check as in SaveGoodsInfo: each unit must already
                            // have a stored price row for this goods, read with NOLOCK.
                            if (
                                sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>(
                                        (gp, gd) => new JoinQueryInfos(JoinType.Left, gp.GoodsID == gd.GoodsID))
                                    .With(SqlWith.NoLock)
                                    .Where((gp, gd) => gd.GoodsID == goods.GoodsID && gp.UnitID == item.UnitID)
                                    .Select((gp, gd) => gp.GoodsID).ToList().Count == 0)
                            {
                                itemMsg.Append("未获取到商品单位价格信息");
                            }
                            if (string.IsNullOrEmpty(item.Unit))
                            {
                                itemMsg.Append("商品计量单位名称不能为空;");
                            }
                            // Null barcode and price slots are normalised to "" and 0, and each
                            // row is marked Stt = true.
                            item.BarCode = item.BarCode == null ? "" : item.BarCode;
                            item.Price1 = item.Price1 == null ? 0 : item.Price1;
                            item.Price2 = item.Price2 == null ? 0 : item.Price2;
                            item.Price3 = item.Price3 == null ? 0 : item.Price3;
                            item.Price4 = item.Price4 == null ? 0 : item.Price4;
                            item.Price5 = item.Price5 == null ? 0 : item.Price5;
                            item.Price6 = item.Price6 == null ? 0 : item.Price6;
                            item.Price7 = item.Price7 == null ? 0 : item.Price7;
                            item.Price8 = item.Price8 == null ? 0 : item.Price8;
                            item.Price9 = item.Price9 == null ? 0 : item.Price9;
                            item.Price10 = item.Price10 == null ? 0 : item.Price10;
                            item.Price11 = item.Price11 == null ? 0 : item.Price11;
                            item.Price12 = item.Price12 == null ? 0 : item.Price12;
                            item.Price13 = item.Price13 == null ? 0 : item.Price13;
                            item.Price14 = item.Price14 == null ? 0 : item.Price14;
                            item.Price15 = item.Price15 == null ? 0 : item.Price15;
                            item.Price16 = item.Price16 == null ? 0 : item.Price16;
                            item.Price17 = item.Price17 == null ? 0 : item.Price17;
                            item.Price18 = item.Price18 == null ? 0 : item.Price18;
                            item.Price19 = item.Price19 == null ? 0 : item.Price19;
                            item.Price20 = item.Price20 == null ? 0 : item.Price20;
                            item.Stt = true;
                            if (itemMsg.ToString() != "")
                            {
                                msg.Append("商品单位价格信息第:【" + priceCount + "】条:" + itemMsg);
                            }
                        });
                }

                #endregion

                #region 保存数据

                // The price save runs only if there is no login, permission or row message.
                if (msg.ToString() == "")
                {

                    // The service receives the remotely fetched goods, the normalised price rows
                    // and the token user.
                    var goodResult = new GoodService().SaveCfgGoodsPice_v2(goods, cfgPrices, user);
                    // A result counts as success only when it is non-null and carries a non-zero
                    // goodid; that result is returned to the client as Model.
                    if (goodResult != null && goodResult.goodid != 0)
                    {
                        retModel.Success = true;
                        retModel.msg = "操作成功";
                        retModel.Model = goodResult;
                    }
                    else
                    {
                        // When goodid is 0, the service's message is returned as the failure
                        // reason.
                        retModel.msg = goodResult.msg;
                  
                    }
                }
                else
                {
                    // Collected validation messages are returned together, and Success stays
                    // false.
                    retModel.msg = msg.ToString();
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions, including a failed remote fetch, are reported through msg.
                retModel.msg = ex.Message.ToString();
            }
            // The response is logged for every outcome, with reference loops ignored during
            // serialisation.
            LogHelper.Debug(JsonConvert.SerializeObject(retModel, new JsonSerializerSettings()
            {
                ReferenceLoopHandling =
                    ReferenceLoopHandling.Ignore
            }));
            // The caller checks Success to tell a saved result from a failure message.
            return retModel;
        }

        /// <summary>
        /// 保存和编辑商品
        /// </summary>
        [Route("SaveGoodsInfoInCfgPriceForCS"), HttpPost]
        public QueryResultModel<goodsBaseQueryResultDtoForP9> SaveGoodsInfoInCfgPriceForCS(
            [FromBody]GoodsPriceRequest param)
        {
            // This variant authenticates a second party by openid and saves prices on that party's
            // behalf, without the login check or the AllowChangePrice check.
            QueryResultModel<goodsBaseQueryResultDtoForP9> retModel = new QueryResultModel<goodsBaseQueryResultDtoForP9>();
            retModel.Success = false;
            try
            {
                #region 验证参数
                // As in the other endpoints, row errors collect here and decide whether the save
                // runs.
                StringBuilder msg = new StringBuilder(); //错误信息



                // The token user is used only to compare companies with the openid login below; it
                // is not passed to the service.
                var userToken = BaseToken.GetUserinfoByToken(Request.Headers.Authorization.Parameter);

                // Token validation runs before the openid lookup, and any exception it raises goes
                // to the catch.
                CheckToken.ValidateToken(Request.Headers.Authorization.Parameter);

                // The openid is resolved through the login service, with empty strings for the
                // other two arguments.
                var loginInfo = new D9.Services.Service.LoginService().LoginByOpenId(param.openid, string.Empty, string.Empty);
                // The openid's company must match the token's company; otherwise the request stops
                // here.
                if (loginInfo == null || loginInfo.Model.CompanyId != userToken.CompanyId)
                {
                    // Throwing jumps straight to the catch, so the response message becomes 无效的命令
                    // followed by the openid, and Success is false.
                    throw new Exception("无效的命令" + param.openid);
                }


                //商品基本信息判断
                var goods = Carpa.Web.CarpaWebClient.GetData<GoodsModel>("api/GoodsModel/GetCarpaProduceDataForP9CfgPrice/" + param.GoodsID)[0];

                // Unlike SaveGoodsInfoInCfgPrice, this path applies no AllowChangePrice check to
                // the fetched goods.
                List<GoodsPriceModel> cfgPrices = param.cfgPrices;

                //价格单位
                if (cfgPrices == null || cfgPrices.Count == 0)
                {
                    msg.Append("请完善商品价格信息;");
                }
                else
                {
                    // Row labels start at 【2】, the same as in the other endpoints.
                    int priceCount = 1;

                    cfgPrices.ForEach(item =>
                    {
                        StringBuilder itemMsg = new StringBuilder();
                        priceCount++;
                        // Price rows are tied to the remotely fetched goods ID.
                        item.GoodsID = goods.GoodsID;
                        if (item.UnitID == null || item.UnitID == 0)
                        {
                            itemMsg.Append("单位ID不能为空;");
                        }

                        // Each unit must already have a stored price row for this goods. The query
                        // is read with NOLOCK, and an empty result adds an error.
                        if (
                            sqlContext.db.Queryable<GoodsPriceModel, GoodsModel>(
                                    (gp, gd) => new JoinQueryInfos(JoinType.Left, gp.GoodsID == gd.GoodsID))
                                .With(SqlWith.NoLock)
                                .Where((gp, gd) => gd.GoodsID == goods.GoodsID && gp.UnitID == item.UnitID)
                                .Select((gp, gd) => gp.GoodsID).ToList().Count == 0)
                        {
                            itemMsg.Append("未获取到商品单位价格信息");
                        }
                        if (string.IsNullOrEmpty(item.Unit))
                        {
                            itemMsg.Append("商品计量单位名称不能为空;");
                        }
                        // Null barcode and price slots become "" and 0 so the service receives
                        // fully populated rows.
                        item.BarCode = item.BarCode == null ? "" : item.BarCode;
                        item.Price1 = item.Price1 == null ? 0 : item.Price1;
                        item.Price2 = item.Price2 == null ? 0 : item.Price2;
                        item.Price3 = item.Price3 == null ? 0 : item.Price3;
                        item.Price4 = item.Price4 == null ? 0 : item.Price4;
                        item.Price5 = item.Price5 == null ? 0 : item.Price5;
                        item.Price6 = item.Price6 == null ? 0 : item.Price6;
                        item.Price7 = item.Price7 == null ? 0 : item.Price7;
                        item.Price8 = item.Price8 == null ? 0 : item.Price8;
                        item.Price9 = item.Price9 == null ? 0 : item.Price9;
                        item.Price10 = item.Price10 == null ? 0 : item.Price10;
                        item.Price11 = item.Price11 == null ? 0 : item.Price11;
                        item.Price12 = item.Price12 == null ? 0 : item.Price12;
                        item.Price13 = item.Price13 == null ? 0 : item.Price13;
                        item.Price14 = item.Price14 == null ? 0 : item.Price14;
                        item.Price15 = item.Price15 == null ? 0 : item.Price15;
                        item.Price16 = item.Price16 == null ? 0 : item.Price16;
                        item.Price17 = item.Price17 == null ? 0 : item.Price17;
                        item.Price18 = item.Price18 == null ? 0 : item.Price18;
                        item.Price19 = item.Price19 == null ? 0 : item.Price19;
                        item.Price20 = item.Price20 == null ? 0 : item.Price20;
                        // Each submitted row is flagged Stt = true before it is handed to the
                        // service.
                        item.Stt = true;
                        if (itemMsg.ToString() != "")
                        {
                            msg.Append("商品单位价格信息第:【" + priceCount + "】条:" + itemMsg);
                        }
                    });
                }

                #endregion

                #region 保存数据

                // The save runs only when no row produced a message.
                if (msg.ToString() == "")
                {



                    // The openid login's user model, not the token user, is passed as the acting
                    // user.
                    var goodResult = new GoodService().SaveCfgGoodsPiceForCS(goods, cfgPrices, loginInfo.Model);
                    // Success requires a non-null result with a non-zero goodid; that result goes
                    // to the client as Model.
                    if (goodResult != null && goodResult.goodid != 0)
                    {
                        retModel.Success = true;
                        retModel.msg = "操作成功";
                        retModel.Model = goodResult;


                    }
                    else
                    {
                        // When goodid is 0, the service's message is returned.
                        retModel.msg = goodResult.msg;
                   
                        // Success is set back to false explicitly on each failure path, even
                        // though it starts as false.
                        retModel.Success = false;
                    }
                }
                else
                {
                    // Row validation messages are returned together, with Success false.
                    retModel.msg = msg.ToString();
                    retModel.Success = false;
                }

                #endregion
            }
            catch (Exception ex)
            {
                // The company-mismatch exception and any other error end up here as the response
                // message.
                retModel.msg = ex.Message.ToString();
                retModel.Success = false;
            }
            // Every outcome is logged as JSON with reference loops ignored.
            LogHelper.Debug(JsonConvert.SerializeObject(retModel, new JsonSerializerSettings()
            {
                ReferenceLoopHandling =
                    ReferenceLoopHandling.Ignore
            }));
            // The response carries either the service result with Success true, or a message with
            // Success false.
            return retModel;
        }
        #endregion 保存商品数据
    }
}
