/*
 * BillUtils decides whether a business unit has any open sales or sales-return bills dated on or
 * before a cutoff set by that unit's payment settings. BTypeHasDeal first calls GetBTypeDealData
 * to load three settings for the unit. Settings 0 and 1 return true at once; any other setting
 * builds a cutoff date and runs one scalar query. The method returns true when the query finds no
 * matching bill. Both methods use the database handle held in the shared sqlContext field.
 */
using SqlSugar;
using System;
using System.Linq;

namespace JalleDex.Data.Utils
{
    public class BillUtils
    {
        /// <summary>
        /// Set once by the constructor; both the settings lookup and the bill query go through its
        /// db handle.
        /// </summary>
        public SqlContext sqlContext;
        public BillUtils(SqlContext _sqlContext) { 
            sqlContext = _sqlContext;
        }

        /// <summary>
        /// 业务单位是否有往来
        /// </summary>
        /// <param name="BTypeID"></param>
        /// <returns></returns>
        public bool BTypeHasDeal(int BTypeID)
        {
            var DealPeriod = 0;
            var RecPeriod = 0;
            var PaidDeadline = 0;
            // DealPeriod, RecPeriod and PaidDeadline come from PaidCircle, StatementPeriod and
            // PaidDeadline of the unit's row.
            GetBTypeDealData(BTypeID, out DealPeriod, out RecPeriod, out PaidDeadline);
            // Periods 0 and 1 skip the date work and the query, so the unit counts as having no
            // open bills.
            if (DealPeriod == 0 || DealPeriod == 1)
            {
                return true;
            }

            var beginDate = DateTime.Today;
            var endDate = DateTime.Today;


            // The base cutoff is today minus RecPeriod days, for example today the 20th with
            // RecPeriod 5 gives the 15th, so nowDay is 15.
            endDate     = DateTime.Today.AddDays(-RecPeriod);
            int nowDay = endDate.Day; 

            // singleMonth is 1 in odd months and 0 in even ones; threeMonth is 1, 2, 0 for the
            // first, second and third month of each quarter (January 1, February 2, March 0).
            var singleMonth = DateTime.Today.Month % 2;
            var threeMonth = DateTime.Today.Month % 3;

            DateTime date = DateTime.Today;
            DateTime preDateByMonth = DateTime.Today;
            if(DealPeriod == 2)
            {
                // Half-month period: a cutoff on day 1 to 15 moves back to the previous month's
                // last day (10 March becomes the end of February), and a later day moves to the
                // 15th (the 20th becomes the 15th).
                if(nowDay<=15)
                    endDate = endDate.AddDays(-nowDay);
                else
                    endDate = endDate.AddDays(-nowDay + 15);

            }
            else
            {
                // With no PaidDeadline, date is endDate moved back by a month offset that depends
                // on the period and the month.
                if (PaidDeadline == 0)
                {
                    switch (DealPeriod)
                    {
                        case 3:
                            // DealPeriod - 3 is 0 here, so date equals endDate.
                            date=endDate.AddMonths(-(DealPeriod - 3));
                            date.AddDays(-nowDay);
                            break;
                        case 4:
                            // In odd months the offset is 0; in even months date falls one month
                            // before endDate.
                            if (singleMonth==1)
                            {
                                date = endDate.AddMonths(-(DealPeriod - 4));
                                date.AddDays(-nowDay);
                            }
                            else
                            {
                                date = endDate.AddMonths(-(DealPeriod - 3));
                                date.AddDays(-nowDay);
                            }
                            break;
                        case 5:
                            // First month of a quarter gives offset 0, the second one month back
                            // and the third two months back.
                            if (threeMonth == 1)
                            {
                                date = endDate.AddMonths(-(DealPeriod - 5));
                                date.AddDays(-nowDay);
                            }
                            else if (threeMonth == 2)
                            {
                                date = endDate.AddMonths(-(DealPeriod - 4));
                                date.AddDays(-nowDay);
                            }
                            else
                            {
                                date = endDate.AddMonths(-(DealPeriod - 3));
                                date.AddDays(-nowDay);
                            }
                            break;
                    }
                }
                else
                {
                    switch (DealPeriod)
                    {
                        case 3:
                            // A PaidDeadline past the end of the month, for example 31 in a 30-day
                            // month, falls on the month's last day.
                            date = new DateTime(DateTime.Today.Year, DateTime.Today.Month - (DealPeriod - 3), Math.Min(PaidDeadline, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month - (DealPeriod - 3))));
                            // preDate is the deadline in the current month plus RecPeriod days,
                            // and its comparison with today picks the previous month's deadline or
                            // the same one.
                            var preDate = date.AddDays(RecPeriod);
                            if (preDate >= DateTime.Today)
                            {
                                // The month before; in January that is December of the year before.
                                var newPreDate = date.AddMonths(-1);
                            }
                            else
                            {
                                var newPreDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month - (DealPeriod - 3), Math.Min(PaidDeadline, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month - (DealPeriod - 3))));
                            }

                            break;
                        case 4:
                            switch (singleMonth)
                            {
                                case 0:
                                    // Even months use the deadline in the current month, clamped
                                    // to the month's length.
                                    date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, Math.Min(PaidDeadline, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month)));
                                    preDateByMonth = date.AddDays(RecPeriod);
                                    break;
                                case 1:
                                    // In odd months the deadline falls in the following month
                                    // (at most December, from November).
                                    date = new DateTime(DateTime.Today.Year, DateTime.Today.Month + 1, Math.Min(PaidDeadline, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month + 1)));
                                    preDateByMonth = date.AddDays(RecPeriod);
                                    break;

                            }
                            // preDateByMonth is the deadline plus RecPeriod days; when it has not
                            // passed yet, the two-monthly branch steps back two months.
                            if (preDateByMonth >= DateTime.Today)
                            {
                                var newPreDate = preDateByMonth.AddMonths(-2);
                                newPreDate.AddDays(-RecPeriod);
                            }
                            else
                            {
                                var newPreDate = preDateByMonth.AddDays(-RecPeriod);
                            }

                            break;
                        case 5:
                            switch (threeMonth)
                            {
                                case 0:
                                    // The third month of a quarter uses the deadline in the
                                    // current month.
                                    date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, Math.Min(PaidDeadline, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month)));
                                    preDateByMonth = date.AddDays(RecPeriod);
                                    break;
                                case 1:
                                    // For the first month of a quarter, the deadline is two months
                                    // ahead (at most December, from October).
                                    date = new DateTime(DateTime.Today.Year, DateTime.Today.Month + 2, Math.Min(PaidDeadline, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month + 2)));
                                    preDateByMonth = date.AddDays(RecPeriod);
                                    break;
                                case 2:
                                    date = new DateTime(DateTime.Today.Year, DateTime.Today.Month + 1, Math.Min(PaidDeadline, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month + 1)));
                                    preDateByMonth = date.AddDays(RecPeriod);
                                    break;
                            }
                            // A deadline-plus-RecPeriod date still ahead of today steps back a
                            // full quarter.
                            if (preDateByMonth >= DateTime.Today)
                            {
                                var newPreDate = preDateByMonth.AddMonths(-3);
                                newPreDate.AddDays(-RecPeriod);
                            }
                            else
                            {
                                var newPreDate = preDateByMonth.AddDays(-RecPeriod);
                            }
                            break;


                    }
                }
                
            }
            // Returns 1 if either bill table has a row for this unit with StlTag other than 2,
            // IsDraft 0, Red 0 and BillDate on or before the cutoff, else 0.
            var str = @"IF EXISTS(SELECT 1 FROM dbo.PD_SellBill WHERE StlTag<>2  AND BTypeID=@BTypeID AND IsDraft=0 AND Red=0 AND BillDate<= @BillEndDate) 
                                OR EXISTS(SELECT 1 FROM dbo.PD_SellRetBill WHERE StlTag<>2  AND BTypeID=@BTypeID AND IsDraft=0 AND Red=0 AND BillDate<= @BillEndDate)
                                SELECT 1 ELSE SELECT 0";

            // Parameters bind by name from the anonymous object; the result is true only when the
            // scalar is 0, meaning no such bill.
            return Convert.ToInt32(sqlContext.db.Ado.GetScalar(str, new { BTypeID, BillEndDate = endDate }))==0;
        }


         /// <summary>
         /// Reads the unit's three payment settings and returns them as integers; a null field
         /// converts to 0, so a null PaidCircle leads BTypeHasDeal to its early return.
         /// </summary>
         void GetBTypeDealData(int BTypeID, out int DealPeriod, out int RecPeriod, out int PaidDeadline)
        {
            // The NOLOCK hint reads the row without taking shared locks, and First takes a single
            // row matching the BTypeID.
            var model = sqlContext.db.Queryable<Model.BD.BD_BasicData.BtypeModel>().With(@"WITH(NOLOCK) ")
                .Where(a=>a.BTypeID==BTypeID)
                .Select(a => new 
                { a.PaidCircle, a.StatementPeriod, a.PaidDeadline }).First();

            DealPeriod = Convert.ToInt32(model.PaidCircle);
            RecPeriod = Convert.ToInt32(model.StatementPeriod);
            PaidDeadline = Convert.ToInt32(model.PaidDeadline);
        }
    }
}
