using System;
using System.Linq;

using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Uploader
{
	/** <summary>Interface of object allowing to upload/download file from/to Evdanor thought https</summary> */
	public interface IUploader : IDisposable
	{
		/** <summary>Upload a file to evdanor, this functions call <see cref="IBasicHttpUploader.Upload"/></summary>
			<param name="task">Controller of current task</param>
			<param name="filename">File to send</param>
			<param name="fileCount">Number of file to send - NOT USED</param>
		 
		 	<exception cref="Exception">Many type of fatal exception come from low level library. Please see nested exception to determine the cause</exception>
		 
			<exception cref="BrainException"> All exception at this level have their details printed in Logger</exception>
			
		 	<exception cref="UploadException">Exception during upload phase</exception>
		 	<exception cref="UploadException.FileNotreadable">File can't be open or exist, don't start task</exception>
		 	<exception cref="UploadException.NonFatal">File has benn deleted - start task</exception>
		 	<exception cref="UploadException.Fatal">There is a problem during upload, we don't now the cause - don't start task</exception>
		 
		 	<exception cref="InternetException">Exception due to connection problem while uploading</exception>
		 	<exception cref="InternetException.ConnectionFail">Failed to connect or login to Evdanor - don't start task</exception>
		*/
		void Upload ( BrainTask task , string filename , int fileCount );

		/** <summary>Test the file integrity by sending it to ISF branch of Evdanor</summary>
			<param name="task">Controller of current task</param>
			<param name="value">String to test</param>
		 
		 	<exception cref="Exception">Many type of fatal exception come from low level library. Please see nested exception to determine the cause</exception>
		 
			<exception cref="BrainException"> All exception at this level have their details printed in Logger</exception>
			
		 	<exception cref="UploadException">Exception during upload phase</exception>
		 	<exception cref="UploadException.FileNotreadable">File can't be open or exist, don't start task</exception>
		 	<exception cref="UploadException.NonFatal">File has benn deleted - start task</exception>
		 	<exception cref="UploadException.Fatal">There is a problem during upload, we don't now the cause - don't start task</exception>
		 
		 	<exception cref="InternetException">Exception due to connection problem while uploading</exception>
		 	<exception cref="InternetException.ConnectionFail">Failed to connect or login to Evdanor - don't start task</exception>
		*/
		void TestUpload( BrainTask task , string value = "");

		/** <summary>Try to connect to the server</summary>
			<param name="task">Controller of current task</param>
			
		 	<exception cref="Exception">Many type of fatal exception come from low level library. Please see nested exception to determine the cause</exception>
		 
			<exception cref="BrainException"> All exception at this level have their details printed in Logger</exception>
			
			<exception cref="RequestException">Fatal error on request (probably an internal machine, a code error, please contact support) </exception>
			
		 	<exception cref="InternetException">Exception due to connection problem while uploading</exception>
		 	<exception cref="InternetException.ConnectionFail">Failed to connect or login to Evdanor - don't start task</exception>
		*/
		bool TestConnection ( BrainTask task );
	}
}
