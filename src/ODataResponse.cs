/*
 * Holds the value array of an OData reply for Json.NET deserialization.
 */
using System.Collections.Generic;

namespace AttendanceTest
{
    public class ODataResponse<T>
    { 
            public List<T> Value { get; set; }
        }
    }
