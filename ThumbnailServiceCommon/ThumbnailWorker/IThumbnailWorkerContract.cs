/*
 * WCF contract of a thumbnail worker: a service that requires a session, renders thumbnails of a
 * file according to its document type and settings, and sends log messages back through the duplex
 * callback contract.
 */
using System;
using System.ServiceModel;

namespace ThumbnailServiceCommon.ThumbnailWorker
{
    public enum DocumentType
    {
        Image,
        Html,
        RFC822,
        PDF,
        OOText,
        OOSpreadsheet,
        SimpleText,
        Unsupported
    }

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IThumbnailWorkerEvents))]
	public interface IThumbnailWorkerContract
	{
		[OperationContract]
		Thumbnail[] GetThumbnails(String fileName, string tempFilesDirectoryPath, DocumentType documentType, ThumbnailSettings settings);

        [OperationContract]
        void SubscribeEvents();

        [OperationContract]
        bool CheckOOConnectionStatus();

        [OperationContract]
        void Exit();
	}

    [ServiceContract]
    public interface IThumbnailWorkerEvents
    {
        /// <summary>
        /// One-way, so the worker sends log messages without waiting for a reply.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Log(String message, LogType type);
    }
}
