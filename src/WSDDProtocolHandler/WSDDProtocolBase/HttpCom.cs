using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace RalraVel.Tools
{
  /// <summary>
  /// Komunikátor HTTP.
  /// </summary>
  /// <remarks>
  /// Uděláno pro rychlost
  /// </remarks>
  public class HttpCom
  {
    /// <summary>
    /// Událost spuštnění requestu.
    /// </summary>
    public event Action RequestBegin;
    /// <summary>
    /// Událost průběhu requestu.
    /// </summary>
    public event Action<int> RequestProgress;
    /// <summary>
    /// Událost hotového requestu
    /// </summary>
    public event Action RequestFinish;
    /// <summary>
    /// Událost zahájení stahování odpovědi.
    /// </summary>
    public event Action ResponseStart;
    /// <summary>
    /// Událost stahování odpovědi.
    /// </summary>
    public event Action<int> ResponseProgress;
    /// <summary>
    /// Událost stažení odpovědi.
    /// </summary>
    public event Action ResponseFinish;

    #region Variables
    /// <summary>
    /// Request state lives in fields, so one instance handles one request at a time.
    /// </summary>
    private ManualResetEvent allDone;
    private byte[] inBuff;
    private byte[] outBuff;
    private string outBuffCharSet = null;
    private Exception exception = null;
    private bool cancelRequest = false;
    private bool canceled = false;
    #endregion
    #region Properties
    public Exception Exception
    {
      get { return exception; }
    }
    public byte[] Response
    {
      get { return outBuff; }
    }
    #endregion


    #region REALIZING
    /// <summary>
    /// Pošle (Post) požadavek, a čeká na odpověď (Wait), dokud není odpověď dokončena a vratí ji.
    /// </summary>
    /// <remarks>
    /// Uděláno pro rychlost.
    /// </remarks>
    public T PostAndWait<T>(string url, object data)
    {
      // A new event for each call, created before Post, so the callbacks of this request signal
      // the current wait.
      allDone = new ManualResetEvent(false);
      var uniComData = UniCom.Pack(data);

      Post(url, uniComData);
      // Blocks the calling thread until a callback signals completion, failure or cancellation.
      allDone.WaitOne();
      // The error is checked before cancellation, so a failure is reported even after a Cancel.
      if (exception != null)
        throw new ApplicationException(string.Format("Při komunikaci došlo k chybě {0}.", url), exception);
      if (canceled)
      {
        // zrušení platí jen pro tento požadavek, další požadavek téhož komunikátoru proběhne
        cancelRequest = canceled = false;
        throw new HttpComCanceledException(url);
      }

      UniCom uniCom = null;

      try
      {
        uniCom = UniCom.UnPackToUniCom(outBuff);
      }
      catch(Exception e)
      {
        // Uses the charset the server reported, falling back to UTF-8, so the bad body can be
        // shown as text.
        var enc = Encoding.UTF8;
        if (!string.IsNullOrEmpty(outBuffCharSet))
          enc = Encoding.GetEncoding(outBuffCharSet);
        var txt = enc.GetString(outBuff);
        throw new HttpComInvalidResponse(txt, e);
      }
      // Only the envelope stage is wrapped; payload errors surface unwrapped.
      var resp = UniCom.UnPackToData<T>(uniCom);
      return resp;
    }

    /// <summary>
    /// Nastaví požadavek na zrušení probíhající komunikace.
    /// </summary>
    public void Cancel()
    {
      // The flag is only checked between blocks in CopyTo, so connecting and waiting for a
      // response are not interrupted.
      cancelRequest = true;
    }

    /// <summary>
    /// Pošle data na danou adresu.
    /// </summary>
    /// <remarks>
    /// Kvůli rychlosti nevrací odpověď. Pro získání odpovědi se to musí řešit v událostech send a recieve. Pro zjednodušení použijte PostAndWait.
    /// </remarks>
    private void Post(string url, byte[] data)
    {
      // Clears an error left over from the previous request on this instance.
      exception = null;

      var request = WebRequest.Create(url);
      request.Method = "POST";
      request.ContentType = "application/x-www-form-urlencoded";
      request.ContentLength = data.Length;

      // The body is kept in a field because the write happens in a callback on another thread.
      inBuff = data;

      if (RequestBegin != null) RequestBegin();
      request.BeginGetRequestStream(GetRequestStreamCallback, request);
    }

    #region posilani
    /// <summary>
    /// Callback na připravení streamu k zapsání dat
    /// </summary>
    private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
    {
      try
      {
        var request = (HttpWebRequest)asynchronousResult.AsyncState;
        using (var os = request.EndGetRequestStream(asynchronousResult))
        {
          WriteAllBytes(os, inBuff, inBuff.Length, RequestProgress);
          
          os.Close();

          // After a cancel no response is requested, so the waiter is woken here.
          if (canceled)
          {
            allDone.Set();
            return;
          }
        }
        if (RequestFinish != null) RequestFinish();
        // GetResponseCallback continues from here and signals allDone in its finally block.
        request.BeginGetResponse(GetResponseCallback, request);
      }
      catch (Exception e)
      {
        // A send-side failure is stored for PostAndWait to rethrow and wakes the waiter.
        exception = e;
        allDone.Set();
      }
    }
    /// <summary>
    /// Zapisuj bajty do ByteStreamu po blocich
    /// </summary>
    private void WriteAllBytes(Stream output, byte[] buff, int wholeSize, Action<int> progress)
    {
      using (var input = new MemoryStream(buff))
        CopyTo(input, output, wholeSize, progress);
    }
    #endregion

    #region prijimani
    /// <summary>
    /// Callback na připravení streamu ke čtení dat.
    /// </summary>
    private void GetResponseCallback(IAsyncResult asynchronousResult)
    {
      try
      {
        var request = (HttpWebRequest)asynchronousResult.AsyncState;
        if (ResponseStart != null) ResponseStart();
        using (var response = (HttpWebResponse)request.EndGetResponse(asynchronousResult))
        using (var streamResponse = response.GetResponseStream())
        {
          // The charset is kept only for decoding a body that fails to unpack.
          outBuffCharSet = response.CharacterSet;
          // ContentLength only feeds progress percentages; reading runs until the stream ends.
          outBuff = ReadAllBytes(streamResponse, (int)response.ContentLength, ResponseProgress);
          
          streamResponse.Close();
          response.Close();

          if (canceled)
          {
            allDone.Set();
            return;
          }
        }
        // Raised only when no cancel and no exception occurred.
        if (ResponseFinish != null) ResponseFinish();
      }
      catch (Exception e)
      {
        exception = e;
      }
      finally
      {
        // Always wakes the waiter, including after an exception.
        allDone.Set();
      }
    }

    /// <summary>
    /// Čte data ze streamu po blockách.
    /// </summary>
    private byte[] ReadAllBytes(Stream input, int wholeSize, Action<int> progress)
    {
      using (var output = new MemoryStream())
      {
        CopyTo(input, output, wholeSize, progress);
        return output.ToArray();
      }
    }
    #endregion

    /// <summary>
    /// Kopíruj data ze streamu input do streamu output po blockách
    /// </summary>
    private void CopyTo(Stream input, Stream output, int wholeSize, Action<int> progress)
    {
      // 0x19000 bytes is 102400 bytes, 100 KiB per block.
      byte[] buffer = new byte[0x19000];
      int byteCount;
      int totalReadBytes = 0;
      while ((byteCount = input.Read(buffer, 0, buffer.Length)) > 0)
      {
        output.Write(buffer, 0, byteCount);

        totalReadBytes += byteCount;

        var percent = Percent(wholeSize, totalReadBytes);

        if (progress != null) progress(percent);

        if (cancelRequest)
        {
          // Stops copying with the rest of the stream unread; the callbacks read canceled
          // afterwards.
          canceled = true;
          return;
        }
      }
    }



    /// <summary>
    /// Kolik procent je hotových.
    /// </summary>
    private int Percent(int wholeSize, int doneSize)
    {
      // Avoids division by zero when the size is unknown or empty.
      if (wholeSize == 0) return 0;
      var relative = ((double)doneSize / wholeSize) * 100;
      // Truncates, e.g. 102399 of 102400 bytes gives 99.
      return (int)relative;
    }

    #endregion
  }
  #region Exceptions from PostAndWait

  /// <summary>
  /// Vyjímka směřující do HttpCom.PostAndWait, ještě před deserializací, typicky pokud je na serveru nainstalováno specifické zabezpečení.
  /// </summary>
  public class HttpComInvalidResponse : ApplicationException
  {
    /// <summary>
    /// Vrací text s odpovědí.
    /// </summary>
    public string ResponseText { get; private set; }
    /// <summary>
    /// Konstruktor instance vyjímky <see cref="HttpComInvalidResponse"/>.
    /// </summary>
    public HttpComInvalidResponse(string respText, Exception inner)
      : base("Invalid response: " + respText, inner)
    {
      ResponseText = respText;
    }
  } 
  /// <summary>
  /// Vyvolaní při stisknutí tlačítka storno.
  /// </summary>
  public class HttpComCanceledException : ApplicationException
  {
    /// <summary>
    /// Vrací adresu, na které bylo stornováno.
    /// </summary>
    public string Url { get; private set; }
    /// <summary>
    /// Konstruktor instance vyjímky <see cref="HttpComCanceledException"/>.
    /// </summary>
    public HttpComCanceledException(string url)
    {
      this.Url = url;
    }
  }
  #endregion
}
