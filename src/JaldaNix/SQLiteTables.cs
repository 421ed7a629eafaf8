/*
 * Defines the row classes that sqlite-net maps to tables: a settings row keyed by an integer id,
 * session rows keyed by sessionid, and two key tables of the same shape keyed by resourcename.
 * Attributes set the primary keys, the extra indexes and a shortened column name.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;

using System.Security.Cryptography.Pkcs;



using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SQLite;
using Spectre.Console;



using QRCoder;

using Jose;

namespace JaldaNix
{
    public class settings
    {
        [PrimaryKey]
        public int id { get; set; }

        public string resourcename { get; set; }

        public string key { get; set; }

        public string logintoken { get; set; }

        public string apikey { get; set; }
    }

    public class persistantkeys
    {
        [PrimaryKey, Indexed]
        public string resourcename { get; set; }


        public string asymmetrickey { get; set; }

        /// <summary>
        /// Stored in a column named kgt: raw SQL must use that name, while code uses the property
        /// name.
        /// </summary>
        [Indexed, Column("kgt")]
        public Int64 KeyGenerationTime { get; set; }
    }
    public class sessions
    {
        [PrimaryKey, Indexed]
        public string sessionid { get; set; }


        public string sessionkey { get; set; }

        [Indexed]
        public string sessionuser { get; set; }

        public string sharedkey { get; set; }

        /// <summary>
        /// Sessions are also indexed on sessionuser and xmlpublickey, so lookups by either of these
        /// avoid a full scan.
        /// </summary>
        [Indexed]
        public string xmlpublickey { get; set; }

        [Indexed, Column("kgt")]
        public Int64 KeyGenerationTime { get; set; }

        public string appname { get; set; }

        public string authorizationtype { get; set; }

        public string expiry { get; set; }

    }

    public class ephimeralkeys
    {
        [PrimaryKey, Indexed]
        public string resourcename { get; set; }


        public string asymmetrickey { get; set; }

        [Indexed, Column("kgt")]
        public Int64 KeyGenerationTime { get; set; }
    }

}
