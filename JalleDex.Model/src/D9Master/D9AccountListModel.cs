/*
 * Maps one row of the D9AccountList table through SqlSugar's table attribute. No property carries
 * an ignore or rename attribute, so each public property is read and written as the column of the
 * same name. The class holds data only and checks nothing.
 */
using System;

namespace JalleDex.Model.D9Master
{
    [SqlSugar.SugarTable("D9AccountList")]
    public class D9AccountListModel
    {
        /// <summary>
        /// No key or identity attribute marks AId, so the class itself does not tell SqlSugar which
        /// column identifies a row.
        /// </summary>
        public int AId { get; set; }
        public string UserCode { get; set; }
        public string FullName { get; set; }
        public string DbName { get; set; }
        public string DogNumber { get; set; }
        public string RegistionCode { get; set; }
        /// <summary>
        /// Non-nullable DateTime fields like this one stay DateTime.MinValue unless set, and that
        /// value is what gets written.
        /// </summary>
        public DateTime RegDate { get; set; }
        /// <summary>
        /// ExpiringDate, RyDays, RyDate, OffLineFlag and UserNumber each have an En-prefixed string
        /// twin; nothing here keeps each pair in step.
        /// </summary>
        public DateTime ExpiringDate { get; set; }
        public string EnExpiringDate { get; set; }
        public int RyDays { get; set; }
        public string EnRyDays { get; set; }
        public DateTime RyDate { get; set; }
        public string EnRyDate { get; set; }
        public int OffLineFlag { get; set; }
        public string EnOffLineFlag { get; set; }
        /// <summary>
        /// Stored as an int, not a bool, with no range enforced here.
        /// </summary>
        public int Deleted { get; set; }
        public int UserNumber { get; set; }
        public string EnUserNumber { get; set; }
        public string VersionNo { get; set; }
        public bool IsSysEdit { get; set; }
        public string RegisterName { get; set; }
        public int LimitDays { get; set; }
        public int regFlag { get; set; }
        public int ztVersion { get; set; }
        public DateTime DogServerDate { get; set; }
        public int AccountNumber { get; set; }
        /// <summary>
        /// Unlike the other En fields, EnFinDate has no plain counterpart.
        /// </summary>
        public string EnFinDate { get; set; }
        public int islimitlogin { get; set; }
        public DateTime lastLoginTime { get; set; }
        public string lastLoginUser { get; set; }
        public string dogLog { get; set; }
        public int showVerificationCode { get; set; }
        public string d9phonecode { get; set; }
        public string remark { get; set; }
        public int DealerID { get; set; }
        public string PhoneNum { get; set; }
        public DateTime CloudExpiringDate { get; set; }
        public DateTime CreateDate { get; set; }
        public string DealerPhoneNum { get; set; }
        public string DealerQQ { get; set; }
        public string DealerName { get; set; }
        public string DealerServiceTime { get; set; }
        public string DealerWebsite { get; set; }
    }
}
