/*
 * An IAsyncResult that writes prepared content on a thread-pool thread. The caller sets Data,
 * ContentType, Expires and headers, then calls StartAsyncWork. StartAsyncTask applies the headers
 * and content type, writes a string or byte array, and keeps any exception in Error. It then marks
 * the work complete and invokes the callback. Set the properties before StartAsyncWork, since the
 * work runs on another thread; with Data left null, the response is not touched.
 */
using System;
using System.Threading;
using System.Web;
using System.Collections.Generic;

public class SimpleAsyncResponse : IAsyncResult
{
	#region Private members
	private bool					_completed;
	private object					_state;
	private AsyncCallback			_callback;
	private HttpContext				_context;
	private object					_data;
	private string					_contentType = string.Empty;
	/// <summary>
	/// -1 means the response's Expires is left unchanged.
	/// </summary>
	private int						_expires = -1;
	private List<KeyValuePair<string, string>>	_headers = null;
	private Exception				_error = null;
	#endregion

	#region IAsyncResult

	bool IAsyncResult.IsCompleted { get { return _completed; } }
	/// <summary>
	/// No wait handle is offered; completion is signalled only through the callback.
	/// </summary>
	WaitHandle IAsyncResult.AsyncWaitHandle { get { return null; } }
	Object IAsyncResult.AsyncState { get { return _state; } }
	Boolean IAsyncResult.CompletedSynchronously { get { return false; } }
	#endregion

	#region Public properties
	public object Data
	{
		get { return (_data); }
		set { _data = value; }
	}

	public string ContentType
	{
		get { return (_contentType); }
		set { _contentType = value; }
	}

	public int Expires
	{
		get { return (_expires); }
		set { _expires = value; }
	}

	/// <summary>
	/// What writing the response threw, for EndProcessRequest to raise on the request.
	/// </summary>
	public Exception Error
	{
		get { return (_error); }
	}
	#endregion

	#region Constructor
	public SimpleAsyncResponse(
		AsyncCallback callback,
		HttpContext context,
		Object state)
	{
		_callback = callback;
		_context = context;
		_state = state;
		_completed = false;
	}
	#endregion

	#region Public Methods
	public void StartAsyncWork()
	{
		ThreadPool.QueueUserWorkItem(new WaitCallback(StartAsyncTask), null);
	}

	public void AddHeader(string key, string value)
	{
		if (_headers == null)
		{
			_headers = new List<KeyValuePair<string, string>>();
		}

		// Duplicate keys are kept, and each one is added to the response.
		_headers.Add(new KeyValuePair<string, string>(key, value));
	}

	protected virtual void StartAsyncTask(Object workItemState)
	{
		try
		{
			// With null data, headers and content type are skipped as well.
			if (_data != null)
			{
				if (_headers != null && _headers.Count > 0)
				{
					foreach (KeyValuePair<string, string> item in _headers)
					{
						_context.Response.AddHeader(item.Key, item.Value);
					}
				}

				_context.Response.ContentType = _contentType;			
			
				if (_expires != -1)
				{
					_context.Response.Expires = _expires;
				}

				// Data of any other type writes no body, though headers and content type are still
				// applied.
				if (_data is string)
				{
					_context.Response.Write((string)_data);
				}
				else if (_data is byte[])
				{
					_context.Response.BinaryWrite((byte[])_data);
				}
			}
		}
		catch (Exception ex)
		{
			_error = ex;
		}

		// Completion and the callback happen even after an error, so the pipeline can call
		// EndProcessRequest and raise it.
		_completed = true;
		_callback(this);
	}
	#endregion
}
