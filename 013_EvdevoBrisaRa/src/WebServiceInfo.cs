/*
 * Holds a web service's relative URL and the parameter names of each web method; both are assigned
 * only in the constructor.
 */
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
  public class WebServiceInfo
  {
    public string RelativeUrl { get; private set; }

    public IList<KeyValuePair<string, IList<string>>> WebMethodToParameterNamesList { get; private set; }

    public WebServiceInfo(string relativeUrl, IList<KeyValuePair<string, IList<string>>> webMethodToParameterNamesList)
    {
      RelativeUrl = relativeUrl;
      WebMethodToParameterNamesList = webMethodToParameterNamesList;
    }
  }
}
