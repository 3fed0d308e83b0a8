/*
 * Defines the request and response types that pass between callers and the version-one web API
 * through ServiceStack. Each Route attribute binds a request type to a path and verb. IReturn<T>
 * tells a typed client which response type to deserialize. Paged list requests inherit filter,
 * order and skip/take fields from FilterModel, and their responses echo those fields back with a
 * total and a Results list. Requests deriving from AsUserModelBase carry an optional user id, and
 * change requests answer with an ItemChangedResponse built through its static factory methods.
 */
using System;
using System.Collections.Generic;
using ServiceStack;
using Velsavel.Data.Charting;
// Using official Data Model
using Velsavel.Data.Types;

namespace Velsavel.WebAPI.Version1
{
    #region Charting
	[Route("/v1/charting/list", "GET")]
	public class ChartList : FilterModel, IReturn<ChartListResponse> { }

	/// <summary>
	/// Results from the base class holds SensorResponse items, alongside Charts and Sensors. Unlike
	/// Results, those two lists are never initialized, so they stay null until set.
	/// </summary>
	public class ChartListResponse : FilterModelResponse<SensorResponse>
    {
        public List<ChartListItemResponse> Charts { get; set; }

        public List<ChartListItemResponse> Sensors { get; set; } 

        public class ChartListItemResponse
        {
            public int ChartId { get; set; }
            public string Uid { get; set; }
            public string Title { get; set; }
        }
    }

    /// <summary>
    /// Carries no IReturn marker, so a caller must name ChartTraceListResponse as the response type
    /// itself.
    /// </summary>
    [Route("/v1/charting/tracelist", "GET")]
    public class ChartTraceList : FilterModel
    {
        public int? ChartId { get; set; }
    }

    public class ChartTraceListResponse : FilterModelResponse<ChartSeriesModel> { }
    #endregion    
    #region device Send
    /// <summary>
    /// WebApiServiceClient.uploadchart posts this request.
    /// </summary>
    [Route("/v1/mobileapp/sendchart", "POST")]
    public class MobileAppSendChart : AsUserModelBase, IReturn<ItemChangedResponse>
    {
        public string Title { get; set; }

        public List<ChartProfileTrace> SensorSeries { get; set; }

        public List<ChartProfileStaticTrace> StaticSeries { get; set; }

        /// <summary>
        /// Starting with empty lists means a new instance, or a request body that omits these
        /// arrays, yields empty lists rather than null.
        /// </summary>
        public MobileAppSendChart()
        {
            SensorSeries = new List<ChartProfileTrace>();
            StaticSeries = new List<ChartProfileStaticTrace>();
        }
    }

    /// <summary>
    /// WebApiServiceClient.uploadPartialData posts this request, with fields copied from a
    /// SensorProfile.
    /// </summary>
    [Route("/v1/mobileapp/senddata", "POST")]
    public class MobileAppSendData : AsUserModelBase, IReturn<ItemChangedResponse>
    {
        public string Uid { get; set; }
        public string Name { get; set; }
        public string ProductCode { get; set; }
        public string DataType { get; set; }
        public string DataTypeTag { get; set; }
        public string Preferences { get; set; }
        /// <summary>
        /// Each element is one row of numeric values; the constructor starts the list empty.
        /// </summary>
        public List<double[]> Data { get; set; }

        public MobileAppSendData()
        {
            this.Data = new List<double[]>();
        }

    }
    #endregion

    #region external api 
    
        /// <summary>
        /// Name is filled from the last path segment; the route names no verb.
        /// </summary>
        [Route("/hello/{Name}")]
        public class HelloRequest : IReturn<HelloResponse>
        {
            public string Name { get; set; }
        }

        public class HelloResponse
        {
            public string Result { get; set; }
        }
    #endregion
        /// <summary>
        /// Element type of ChartListResponse.Results. Its ids are nullable, so a missing value
        /// stays null instead of becoming 0.
        /// </summary>
        public class SensorResponse
        {
            public int? SensorId { get; set; }

            public string Uid { get; set; }
            
            public int? CompanyId { get; set; }


            public int? ConnectionId { get; set; }

            public string CompanyName { get; set; }

            public string Name { get; set; }

            public string ProductCode { get; set; }

            public string DataType { get; set; }

            public DateTime? LatestReadingUtc { get; set; }

            public double? GPSLat { get; set; }

            public double? GPSLong { get; set; }

            public string Preferences { get; set; }
        }

    #region Commands / Responses

    /// <summary>
    /// Inherited by FilterModel and by both mobile-app send requests, so each of them can carry an
    /// optional AsUserId.
    /// </summary>
    public class AsUserModelBase
    {
        public int? AsUserId { get; set; }
    }

    /// <summary>
    /// WebApiServiceClient throws an exception carrying Message whenever Success is false, and
    /// otherwise returns this object serialized as JSON.
    /// </summary>
    public class ItemChangedResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public int? Id { get; set; }

        public string Uid { get; set; }

        public static ItemChangedResponse New(int id, string message)
        {
            return new ItemChangedResponse { Id = id, Success = true, Message = message };
        }
        /// <summary>
        /// Sets Uid and leaves Id null, for items identified by string.
        /// </summary>
        public static ItemChangedResponse New(string uid, string message)
        {
            return new ItemChangedResponse { Uid = uid, Success = true, Message = message };
        }
        /// <summary>
        /// Builds exactly the same object as New(int, string); only the name differs.
        /// </summary>
        public static ItemChangedResponse Changed(int id, string message)
        {
            return new ItemChangedResponse { Id = id, Success = true, Message = message };
        }

        /// <summary>
        /// Success is false and both Id and Uid stay null, so Message is the only information
        /// returned.
        /// </summary>
        public static ItemChangedResponse Fail(string message)
        {
            return new ItemChangedResponse { Id = null, Success = false, Message = message };
        }
    }
    #endregion

    #region Base Models (used for inheritance only)
    /// <summary>
    /// Skip and Take are nullable, so a request can omit paging; Detailed defaults to false.
    /// </summary>
    public class FilterModel : AsUserModelBase
    {
        public string Filter { get; set; }

        public string OrderBy { get; set; }

        public int? Skip { get; set; }

        public int? Take { get; set; }

        public bool Detailed { get; set; }
    }

    /// <summary>
    /// Base model for returning filtered data
    /// </summary>
    public class FilterModelResponse<T>
    {
        #region Properties
        public string Filter { get; set; }

        public string OrderBy { get; set; }

        public int? Skip { get; set; }

        public int? Take { get; set; }

        /// <summary>
        /// Nullable and set independently of Results, so it can report a count larger than the page
        /// returned.
        /// </summary>
        public int? Total { get; set; }

        public List<T> Results { get; set; }
        #endregion

        #region Ct
        /// <summary>
        /// ctor
        /// </summary>
        public FilterModelResponse()
        {
            // Initialized so that a response with no matches serializes an empty list rather than
            // null.
            Results = new List<T>();
        }
        #endregion
    }
    #endregion

}
