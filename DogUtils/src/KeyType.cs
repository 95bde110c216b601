/*
 * Declares a single-member enumeration for distinguishing kinds of key.
 */
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Data.EntityClient;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;

namespace DogUtils
{
    public enum KeyType
    {
        /// <summary>
        /// As the first and only member, its underlying value is zero.
        /// </summary>
        FXERPCloudKey
    }
}
