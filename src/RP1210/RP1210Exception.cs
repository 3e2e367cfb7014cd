/*
 * Defines the exception RP1210Api throws for driver failures. Its constructors store a status code
 * and, optionally, a base message, an inner exception or the driver's text; lastErrorString stays
 * empty unless a StringBuilder is given.
 */
using System;
using System.Security.Permissions;
using System.Text;

namespace VDAValidationTool.RP1210
{
    /// <summary>
    /// Carries an RP1210Err code in rp1210ErrorCode and, when one was supplied, the driver's message
    /// in lastErrorString.
    /// </summary>
    class RP1210Exception : Exception
    {
        public string lastErrorString = "";
        public RP1210Err rp1210ErrorCode;

        public RP1210Exception()
        {
        }

        public RP1210Exception(RP1210Err code)
        {
            rp1210ErrorCode = code;
        }

        public RP1210Exception(RP1210Err code, StringBuilder lastError)
        {
            rp1210ErrorCode = code;
            lastErrorString = lastError.ToString();
        }

        public RP1210Exception(string message, RP1210Err code) : base(message)
        {
            rp1210ErrorCode = code;
        }

        public RP1210Exception(string message, Exception inner, RP1210Err code) : base(message, inner)
        {
            rp1210ErrorCode = code;
        }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Joins the name of the throwing method with the code's enum name; TargetSite is filled
        /// only after the exception has been thrown.
        /// </summary>
        public string SimpleDescription()
        {
            return TargetSite.Name + " " + rp1210ErrorCode.ToString();
        }
    }

}
