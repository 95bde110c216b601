/*
 * Maps BD_Goods_Graph rows that store an image's name and its raw bytes. GraphOrder, UrlHttp and
 * FileName are marked ignored, so SqlSugar never reads or writes them and they exist only in
 * memory.
 */
using System;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    [SugarTable("BD_Goods_Graph")]
    public class GoodsGraphModel
    {
        /// <summary>
        /// Nullable, so an unsaved instance can hold null here until the database assigns the
        /// identity.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public Int64? GraphID { get; set; }

        public string GraphName { get; set; }

        public Byte[] Graph { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string GraphOrder { get; set; }

        /// <summary>
        /// 图片上传后的访问地址
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string UrlHttp { get; set; }

        /// <summary>
        /// 图片文件名
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string FileName { get; set; }
    }
}
