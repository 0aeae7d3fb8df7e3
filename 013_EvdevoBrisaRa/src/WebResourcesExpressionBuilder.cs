/*
 * ASP.NET expression builder that emits a call to WebResources.GetString with the expression text
 * as key, so the lookup happens when the page runs.
 */
using System.CodeDom;
using System.Web.Compilation;
using System.Web.UI;

namespace Evdevo.BrisaRa
{
  public class WebResourcesExpressionBuilder : ExpressionBuilder
  {
    public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context) => new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof (WebResources)), "GetString", new CodeExpression[1]
    {
      new CodePrimitiveExpression(entry.Expression)
    });
  }
}
