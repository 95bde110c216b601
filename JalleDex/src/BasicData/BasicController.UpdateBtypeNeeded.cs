/*
 * Updates chosen columns of one BtypeModel record from a request that carries an ID and a
 * comma-separated list of name=value pairs. The method starts from a blank model that holds only
 * the ID and registers it with SqlSugar change tracking. It then walks the pairs: each name
 * selects a case that either checks the database (uniqueness of code or name, lookups that turn
 * codes into IDs) or clamps the value, and then writes it onto the model, mostly through
 * reflection. Validation problems are gathered in one message buffer rather than stopping the
 * loop, and the update runs only if that buffer is still empty.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Http;

namespace JalleDex.Controllers.BasicData
{
  /// <summary>
  /// 基础档案-往来单位
  /// </summary>
  public partial class BasicController : MasterController
  {
    /// <summary>
    /// 按所需字段更新往来单位档案
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public ResultMsg UpdateBtypeNeeded(dynamic data)
    {
      // Collects every validation message from all pairs; an empty buffer after the loop is the
      // only condition for saving.
      StringBuilder falseMsg = new StringBuilder();
      ResultMsg resultMsg = new ResultMsg();
      try
      {
        LogHelper.Default.WriteInfo("开始执行修改往来单位档案(按所需字段)");
        // A missing or non-numeric btypeID throws here and ends in the catch block below.
        int btypeID = Convert.ToInt32(data.btypeID);
        string needColumns = data.needColumns.ToString();
        LogHelper.Default.WriteInfo("接收参数:btypeID:" + btypeID + "," + needColumns);
        // Only the key is set; every other property keeps its default unless a pair assigns it.
        BtypeModel btypeModel = new BtypeModel()
        {
          BTypeID = btypeID
        };
        // Tracking snapshots this model so that the later Updateable call can limit the update to
        // properties changed after this point; this is why all assignments come after this line.
        sqlContext.db.Tracking(btypeModel);
        // Pairs are split on ',' and '=' with no escaping, so a value cannot contain a comma, and
        // any text after a second '=' is dropped; "btypename=Acme,tel=123" gives two pairs.
        string[] fieldArray = needColumns.Split(',');
        for (int i = 0; i < fieldArray.Count(); i++)
        {
          // A pair with no '=' has no tt[1], which throws IndexOutOfRangeException and sends the
          // whole request to the catch block.
          string[] tt = fieldArray[i].Split('=');
          string fieldName = tt[0].ToLower();
          string fieldValue = tt[1];
          // The lookup ignores case, so "Tel" and "tel" find the same property; p is null when the
          // model has no such property, and the reflective cases then skip the pair silently.
          PropertyInfo p = typeof(BtypeModel).GetProperty(fieldName, BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);
          // Names outside the listed cases fall to default and are ignored; a repeated name is
          // processed each time, and its last value wins.
          switch (fieldName)
          {
            case "btypeid"://基础单位ID
              // This checks the ID from the request, not fieldValue, so the pair only confirms
              // that the record exists and never changes the key.
              var btyModel = sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ").First(a => a.BTypeID == btypeID);
              if(btyModel == null)
              {
                falseMsg.Append("未获取到往来单位信息");
              }
              break;
            case "btypecode": //基础单位编号
              // The duplicate check leaves out the record being edited; the value is still
              // assigned, but the appended message blocks the save.
              if (sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ").Where(a => a.BTypeID != btypeID && a.BTypeCode == fieldValue).Any())
                falseMsg.Append("往来单位编号【" + fieldValue + "】已经存在;");
              btypeModel.BTypeCode = fieldValue;
              break;
            case "btypename"://基础单位名称
              // Duplicate names are rejected only when the AllowBtypeRepeat setting exists and
              // equals 0; if the setting is missing, duplicates are allowed.
              SysCfgModel sysCfg = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "AllowBtypeRepeat");
              if (sysCfg != null && sysCfg.CfgValue == 0)
              {
                if (sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ").Where(a => a.BTypeID != btypeID && a.BTypeName == fieldValue).Any())
                  falseMsg.Append("单位名称【" + fieldValue + "】已存在;");
              }
              btypeModel.BTypeName = fieldValue;
              break;
            case "btypetypecode": //基础单位类型
              // The code is resolved to an ID, and if several rows share it the first returned ID
              // is used; continue skips the assignment and moves to the next pair.
              var btyType = sqlContext.db.Queryable<Btype_TypeModel>().With("WITH(NOLOCK) ").Where(a => a.TypeCode == fieldValue).Select(a => a.BtypeTypeID).ToList();
              if (btyType.Count == 0)
              {
                falseMsg.Append("单位类型ID不存在;");
                continue;
              }
              btypeModel.BtypeTypeID = btyType[0];
              break;
            case "areacode": //基础区域
              var areadt = sqlContext.db.Queryable<AreaModel>().With("WITH(NOLOCK) ").Where(a => a.AreaNO == fieldValue).Select(a => a.AreaID).ToList();
              if (areadt.Count == 0)
              {
                falseMsg.Append("区域ID不存在;");
                continue;
              }
              btypeModel.AreaID = areadt[0];
              break;
            case "pricelvl"://价格级别
              if (p != null)
              {
                // Values above 20 become 1, while lower values, negatives included, are kept: 25
                // gives 1 and 7 gives 7. Non-numeric text throws.
                p.SetValue(btypeModel, fieldValue == null ? 1 : (Convert.ToInt32(fieldValue) > 20 ? 1 : Convert.ToInt32(fieldValue)));
              }
              break;
            case "btypeabbname"://单位简称
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "paidcircle": //账期
              if (p != null)
              {
                // Values above 5 become 0: 3 stays 3, and 8 becomes 0.
                p.SetValue(btypeModel, fieldValue == null ? 0 : (Convert.ToInt32(fieldValue) > 5 ? 0 : Convert.ToInt32(fieldValue)));
              }
              break;
            case "statementperiod"://对账期
              if (p != null)
              {
                if (fieldValue == null)
                  p.SetValue(btypeModel, 0);
                else
                {
                  int v = Convert.ToInt32(fieldValue);
                  // Only 2, 3, 4 or 5 are kept; 1 or 6 is stored as 0.
                  if (Array.IndexOf(new int[] { 2, 3, 4, 5 }, v) == -1)
                    v = 0;
                  p.SetValue(btypeModel, v);
                }
              }
              break;
            case "pricetrack"://价格跟踪
              if (p != null)
              {
                if (fieldValue == null)
                {
                  p.SetValue(btypeModel, 1);
                }
                else
                {
                  int v = Convert.ToInt32(fieldValue);
                  // An out-of-range value such as 2 is still written to the model, but the
                  // appended message stops the save.
                  if (Array.IndexOf(new int[] { 0, 1 }, v) == -1)
                  {
                    falseMsg.Append("是否启用价格跟踪只能传入0或1;");
                  }
                  p.SetValue(btypeModel, v);
                }
              }
              break;
            case "paiddeadline"://账期截止日
              if (p != null)
              {
                if (fieldValue == null)
                  p.SetValue(btypeModel, 0);
                else
                {
                  int v = Convert.ToInt32(fieldValue);
                  // Values from 0 to 28 are kept; any other value is stored as 0. For example 4 and
                  // 10 stay as they are, while 30 becomes 0.
                  if (v > 28)
                  {
                    v = 0;
                  }
                  else if (v < 0)
                  {
                    v = 0;
                  }
                  p.SetValue(btypeModel, v);
                }
              }
              break;
            case "elycode"://职员编号
              // Uses the same resolve-to-ID pattern as the type and area codes.
              var endt = sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").Where(a => a.ElyCode == fieldValue.ToString()).Select(a => a.ElyID).ToList();
              if (endt.Count == 0)
              {
                falseMsg.Append("职员编号不存在;");
                continue;
              }
              btypeModel.ElyID = endt[0];
              break;
            case "stt": //停用标识
              if (p != null)
              {
                // Convert.ToBoolean on a string accepts only "true" or "false" in any letter case;
                // "1" or "0" throws FormatException.
                p.SetValue(btypeModel, Convert.ToBoolean(fieldValue));
              }
              break;
            case "alertdays":
            case "salerate":
            case "purchaserate":
              if (p != null)
              {
                // These three names share one integer conversion, and no range is enforced.
                p.SetValue(btypeModel, Convert.ToInt32(fieldValue));
              }
              break;
            // From here on, text fields are written exactly as given, with no length or format
            // checks.
            case "spell"://助记符
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "linkman"://联系人
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "tel"://电话
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "mtel"://移动电话
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "email"://电子邮箱
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "adress": //地址
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "bank": //开户行
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "bankacntno": //账号
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "taxno": //税号
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "boss": //负责人
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "remark": //备注
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "lastsalesday": //上次销售价格时间
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "lastpurchaseday": //上次购货价格时间
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "lastsalesorderday": //上次销售订单时间
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            case "lastpurchaseorderday": //上次采购订单时间
              if (p != null)
              {
                p.SetValue(btypeModel, fieldValue);
              }
              break;
            default:
              break;
          }
        }
        LogHelper.Default.WriteInfo("更新往来单位信息");
        // This is reached only after every pair has been processed, and any single message cancels
        // the whole update, so no partial set of fields is ever written.
        if (string.IsNullOrEmpty(falseMsg.ToString()))
        {
          // UpdateDate is set after tracking began, so it counts as a changed column.
          btypeModel.UpdateDate = DateTime.Now;
          sqlContext.db.Updateable(btypeModel).ExecuteCommand();
          // The tracked snapshot is cleared only after a successful update.
          sqlContext.db.ClearTracking();
          resultMsg = ToolHelper.GetResultMsg("", saveSuccess);
          LogHelper.Default.WriteInfo("更新完成");
        }
        else
        {
          // The collected messages become the result text, and the changes on the local model are
          // not saved.
          resultMsg = ToolHelper.GetResultMsg("", falseMsg);
          LogHelper.Default.WriteInfo("更新失败");
        }
      }
      catch (Exception ex)
      {
        // Any exception from parsing or from a database call lands here, and its message is
        // returned in place of the validation buffer.
        sqlContext.db.RollbackTran();
        resultMsg = ToolHelper.GetResultMsg(ex.Message, none);
      }
      return resultMsg;
    }
  }
}
