namespace TalreVan.Common;

using System;
using System.IO;
using System.Net;
using System.Text.Json;

public static class ExceptionExtensions
{
    /// <summary>
    /// Gets an error message, possibly with more detail, from the HTTP response stream, to return to the user.
    /// </summary>
    public static string GetUserFriendlyErrorMessage(this Exception ex)
    {
        var message = GetMessageFromWebResponse(ex);

        if (string.IsNullOrWhiteSpace(message))
        {
            if (ex.GetType() == typeof(WebFaultException<string>))
            {
                message = ((WebFaultException<string>)ex).Detail;
            }
            else
            {
                message = ex.Message;
            }
        }

        return UnescapeIfEscapedLiterals(message);
    }

    private static string? GetMessageFromWebResponse(Exception ex)
    {
        string? message = null;
        var webEx = ex as WebException;
        if (webEx != null)
        {
            try
            {
                //extract the response message from the exception. 
                //some apis encode the text as JSON, others send unencoded text. so we do a little best-effort encoding guessing to find which one we have. 
                var rawResponseMessageStream = webEx.Response?.GetResponseStream();

                if (rawResponseMessageStream is not null)
                {
                    var rawTextResponse = new StreamReader(rawResponseMessageStream).ReadToEnd();

                    if (!string.IsNullOrEmpty(rawTextResponse))
                    {
                        if (rawTextResponse.Length >= 2 && rawTextResponse[0] == '\"' && rawTextResponse[rawTextResponse.Length - 1] == '\"')
                        {
                            try
                            {
                                message = JsonSerializer.Deserialize<string>(rawTextResponse);
                            }
                            catch
                            {
                                //in some cases, the responses start with a " and end with " but are not valid JSON (like when the responses include an non-escaped quote in the content)
                                //in those cases, fallback to just trimming the first and last quote.
                                message = rawTextResponse.Trim('\"');
                            }
                        }
                        else
                        {
                            message = rawTextResponse;
                        }

                        //some 4xx and 5xx responses include HTML body. we don't want to show that to the user if present though.
                        if (!string.IsNullOrEmpty(message) && message!.IndexOf("<html", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            message = null;
                        }

                        //now that we've read the stream, let's reset it so it can be read again inside generated WCF client code (which also reads it!)
                        rawResponseMessageStream.Seek(0, SeekOrigin.Begin);
                    }
                }
            }
            catch
            {
                //give up, no message for you!
            }
        }
        else if (ex.InnerException != null)
        {
            message = GetMessageFromWebResponse(ex.InnerException);
        }

        return message;
    }

    private static string UnescapeIfEscapedLiterals(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message!;
        }

        message = message.Replace("\\r\\n", Environment.NewLine)
                         .Replace("\\n", "\n")
                         .Replace("\\t", "\t")
                         .Replace("\\\\", "\\");
        return message;
    }
}
