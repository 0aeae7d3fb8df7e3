/*
 * Requires a non-blank value in the validated control, but only while a named checkbox is checked.
 * When no checkbox is named, it acts as a plain required-field check. The server-side check and
 * the client-side attributes both resolve the checkbox through the same lookup method. Pre-render
 * registers the client function once per page, and rendering points the client validator at that
 * function through expando attributes.
 */
namespace Evdevo.BrisaRa
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class RequiredIfCheckedValidator : BaseValidator
    {
        public string CheckBoxControl { get; set; }

        /// <summary>
        /// Returns null when no checkbox ID is set, which selects the plain required behaviour. It
        /// throws when the ID is set but FindControl (which searches this validator's naming
        /// container) finds nothing implementing ICheckBoxControl.
        /// </summary>
        private ICheckBoxControl GetCheckBoxControl()
        {
            if (string.IsNullOrEmpty(CheckBoxControl))
                return null;

            var checkBoxControl = FindControl(CheckBoxControl) as ICheckBoxControl;
            if (checkBoxControl == null)
            {
                var message = string.Format("No control with ID '{0}' found that implements ICheckBoxControl.", CheckBoxControl);
                throw new InvalidOperationException(message);
            }

            return checkBoxControl;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // The script is keyed by type and name, so any number of these validators on one page
            // emit the function only once.
            if (!Page.ClientScript.IsClientScriptBlockRegistered(typeof(ThemeablePage), "RequiredIfCheckedValidatorIsValid"))
            {
                // The client rule mirrors EvaluateIsValid: it is valid when the checkbox is
                // unchecked, or when the trimmed value is non-empty.
                var js = @"function RequiredIfCheckedValidatorIsValid(control) { return !document.getElementById(control.checkboxcontrol).checked || ValidatorTrim(ValidatorGetValue(control.controltovalidate)).length != 0; }";
                Page.ClientScript.RegisterClientScriptBlock(typeof(ThemeablePage), "RequiredIfCheckedValidatorIsValid", js, true);
            }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);

            if (RenderUplevel)
            {
                var checkBoxControl = GetCheckBoxControl();
                if (checkBoxControl != null)
                {
                    // The checkbox's ClientID, not its server ID, is sent, because the script
                    // looks the checkbox up with getElementById.
                    Page.ClientScript.RegisterExpandoAttribute(ClientID, "evaluationfunction", "RequiredIfCheckedValidatorIsValid");
                    Page.ClientScript.RegisterExpandoAttribute(ClientID, "checkboxcontrol", ((Control)checkBoxControl).ClientID);
                }
                else
                {
                    // With no checkbox, validation falls back to the built-in required-field
                    // client function.
                    Page.ClientScript.RegisterExpandoAttribute(ClientID, "evaluationfunction", "RequiredFieldValidatorEvaluateIsValid");
                    // That function compares the value with the initial value, which must be set.
                    Page.ClientScript.RegisterExpandoAttribute(ClientID, "initialvalue", string.Empty);
                }
            }
        }

        protected override bool EvaluateIsValid()
        {
            var checkBoxControl = GetCheckBoxControl();
            // An unchecked checkbox makes any value valid, including an empty one.
            if (checkBoxControl != null && !checkBoxControl.Checked)
                return true;

            var controlValue = GetControlValidationValue(ControlToValidate);
            if (controlValue == null)
                return false;

            // For example, "  x " trims to "x" and is valid, while "   " trims to "" and is
            // invalid.
            return controlValue.Trim().Length != 0;
        }
    }
}
