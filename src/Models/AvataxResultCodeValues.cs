/*
 * Supplies fixed result-code strings as static readonly fields, so text codes are compared against
 * one shared set of spellings.
 */
using System;
using Avalara.AvaTax.RestClient;

namespace EPiServer.AvataxConnector.Models
{
    public static class AvataxResultCodeValues
    {
        public static readonly string Success = "Success";
        public static readonly string Error = "Error";
        public static readonly string Warning = "Warning";
        public static readonly string Exception = "Exception";
    }
}
