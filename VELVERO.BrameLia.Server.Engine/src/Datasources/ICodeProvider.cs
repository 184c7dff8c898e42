/*
 * Formats dates, date-times, strings and object names as text for a datasource's query code.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface ICodeProvider
    {
        string FormatDateTime(DateTime value);
        string FormatDate(DateTime value);
        string FormatString(string value);
        string FormatObjectName(string value);
    }
}
