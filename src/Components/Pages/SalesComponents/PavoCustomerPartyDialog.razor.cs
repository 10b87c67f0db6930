/*
 * Collects the buyer's identity details for an invoiced sale in a MudBlazor dialog and returns
 * them as a PavoCustomerParty. BuildRenderTree places RenderContent and RenderActions inside a
 * MudDialog. RenderContent shows a customer-type radio group and a grid of text fields from
 * RenderFields, and which fields appear depends on _type. Each field's ValueChanged writes into a
 * private string field, and Start later reads all of them, trims them, validates the model, and
 * either shows the error or closes the dialog with the model.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services.Payment.Pavo;

namespace IxveRo.Components.Pages.SalesComponents
{
    public class PavoCustomerPartyDialog : ComponentBase
    {
        /// <summary>
        /// Cascaded by the MudBlazor dialog host, so Cancel and Start only work when this component
        /// is opened as a dialog.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

        /// <summary>
        /// Selected customer type: it decides which fields RenderFields emits and becomes
        /// CustomerType. The dialog opens with the individual type selected.
        /// </summary>
        private int _type = PavoCustomerParty.TypeIndividual;
        private string _taxNumber = "";
        private string _firstName = "";
        private string _familyName = "";
        private string _companyName = "";
        private string _taxOffice = "";
        private string _spendVkn = "";
        private string _iban = "";
        /// <summary>
        /// Message from the last failed Validate; while empty, no alert is rendered. Nothing clears
        /// it: a later failed Start replaces it, and a successful Start closes the dialog.
        /// </summary>
        private string _error = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Gutters", false);
            builder.AddComponentParameter(2, "Class", "rounded-lg");
            // Passed as method-group delegates, so they run on every render and read the current
            // field values.
            builder.AddComponentParameter(3, "DialogContent", (RenderFragment)RenderContent);
            builder.AddComponentParameter(4, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "px-6 py-3");
            builder.AddAttribute(2, "style", "min-width: min(520px, 92vw);");

            builder.OpenComponent<MudText>(3);
            builder.AddComponentParameter(4, "Typo", Typo.h6);
            builder.AddComponentParameter(5, "Class", "fw-bold mb-1");
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Faturalı İşlem – Müşteri Bilgileri")));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.caption);
            builder.AddComponentParameter(9, "Color", Color.Secondary);
            builder.AddComponentParameter(10, "Class", "mb-3");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(t => t.AddContent(0, "VKN / TCKN bilgileri PAVO Sale.CustomerParty alanına gönderilir.")));
            builder.CloseComponent();

            builder.OpenComponent<MudRadioGroup<int>>(12);
            builder.AddComponentParameter(13, "Value", _type);
            // Created with this as receiver, so after OnTypeChanged the component re-renders and
            // RenderFields switches to the field set for the new type.
            builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<int>(this, OnTypeChanged));
            builder.AddComponentParameter(15, "Class", "mb-3");
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(r =>
            {
                // AddRadio uses sequence up to sequence+3, so starting at 0, 10 and 20 keeps the
                // three radios' frames apart.
                AddRadio(r, 0, PavoCustomerParty.TypeIndividual, "Şahıs (TCKN)");
                AddRadio(r, 10, PavoCustomerParty.TypeCorporate, "Tüzel Kişi (VKN)");
                AddRadio(r, 20, PavoCustomerParty.TypePublic, "Kamu Kurumu (VKN)");
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudGrid>(17);
            builder.AddComponentParameter(18, "Spacing", 2);
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)RenderFields);
            builder.CloseComponent();

            if (!string.IsNullOrWhiteSpace(_error))
            {
                builder.OpenComponent<MudAlert>(20);
                builder.AddComponentParameter(21, "Severity", Severity.Warning);
                builder.AddComponentParameter(22, "Dense", true);
                builder.AddComponentParameter(23, "Class", "mt-3");
                builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(a => a.AddContent(0, _error)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private void RenderFields(RenderTreeBuilder builder)
        {
            // The label and length limit follow the type: individual gets TCKN with 11 characters,
            // and the other types get VKN with 10. All types share _taxNumber, so text typed
            // before switching type is kept.
            AddItem(builder, 0, true, f => AddTextField(f, _type == PavoCustomerParty.TypeIndividual ? "TCKN" : "VKN", _type == PavoCustomerParty.TypeIndividual ? 11 : 10, _taxNumber, v => _taxNumber = v));

            // Fields hidden for the current type keep their values, and Start copies every field
            // whatever the type. A name typed before switching to corporate therefore still
            // reaches the model and its Validate.
            if (_type == PavoCustomerParty.TypeIndividual)
            {
                AddItem(builder, 10, true, f => AddTextField(f, "Ad", null, _firstName, v => _firstName = v));
                AddItem(builder, 20, true, f => AddTextField(f, "Soyad", null, _familyName, v => _familyName = v));
            }
            else
            {
                AddItem(builder, 30, true, f => AddTextField(f, _type == PavoCustomerParty.TypePublic ? "Kurum Ünvanı" : "Firma Ünvanı", null, _companyName, v => _companyName = v));
                AddItem(builder, 40, true, f => AddTextField(f, "Vergi Dairesi Kodu", null, _taxOffice, v => _taxOffice = v));
            }

            // Public type shows the company block above plus these two fields. The IBAN item
            // passes half as false, so it spans the full row at every width.
            if (_type == PavoCustomerParty.TypePublic)
            {
                AddItem(builder, 50, true, f => AddTextField(f, "Harcama Birimi VKN", 10, _spendVkn, v => _spendVkn = v));
                AddItem(builder, 60, false, f => AddTextField(f, "IBAN", 32, _iban, v => _iban = v));
            }
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "px-6 pb-4 w-100 d-flex justify-end gap-2");

            builder.OpenComponent<MudButton>(2);
            builder.AddComponentParameter(3, "Variant", Variant.Text);
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(5, "Style", "text-transform: none;");
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, "İPTAL")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(7);
            builder.AddComponentParameter(8, "Variant", Variant.Filled);
            builder.AddComponentParameter(9, "Color", Color.Primary);
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
            builder.AddComponentParameter(11, "Style", "text-transform: none; font-weight: 600;");
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(t => t.AddContent(0, "SATIŞI BAŞLAT")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private static void AddRadio(RenderTreeBuilder builder, int sequence, int value, string text)
        {
            builder.OpenComponent<MudRadio<int>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", value);
            builder.AddComponentParameter(sequence + 2, "Color", Color.Primary);
            builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// xs=12 makes the item full width on extra-small screens. When half is set, sm=6 lets two
        /// items share a row from small screens up. This uses sequence+1 to +3, and callers step by
        /// 10 so their ranges never overlap.
        /// </summary>
        private static void AddItem(RenderTreeBuilder builder, int sequence, bool half, RenderFragment content)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "xs", 12);
            if (half)
            {
                builder.AddComponentParameter(sequence + 2, "sm", 6);
            }
            builder.AddComponentParameter(sequence + 3, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Each call renders into its own MudItem's child content, so the fixed sequences 0–6 don't
        /// clash between fields. MaxLength is only passed when given, so the name, title and tax
        /// office fields get no limit from this code.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, string label, int? maxLength, string value, Action<string> setValue)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddComponentParameter(1, "Label", label);
            if (maxLength.HasValue)
            {
                builder.AddComponentParameter(2, "MaxLength", maxLength.Value);
            }
            builder.AddComponentParameter(3, "Variant", Variant.Outlined);
            builder.AddComponentParameter(4, "Margin", Margin.Dense);
            builder.AddComponentParameter(5, "Value", value);
            // The callback runs the setter that writes the backing field, then re-renders this
            // component so the next render shows the stored value.
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.CloseComponent();
        }

        private void OnTypeChanged(int value)
        {
            _type = value;
        }

        /// <summary>
        /// Closes with a cancelled result that carries no PavoCustomerParty.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();

        private void Start()
        {
            // ?.Trim() ?? "" turns a null field into an empty string. The IBAN goes through
            // NormalizeIban instead of Trim, and Country is always set to the same fixed value.
            var info = new PavoCustomerParty
            {
                CustomerType = _type,
                TaxNumber = _taxNumber?.Trim() ?? "",
                FirstName = _firstName?.Trim() ?? "",
                FamilyName = _familyName?.Trim() ?? "",
                CompanyName = _companyName?.Trim() ?? "",
                TaxOfficeCode = _taxOffice?.Trim() ?? "",
                ExpenditureTaxNumber = _spendVkn?.Trim() ?? "",
                PayeeFinancialAccount = PavoCustomerParty.NormalizeIban(_iban),
                Country = "Türkiye"
            };

            // Validate reports problems as a message string, where empty or whitespace means the
            // model passed.
            var validation = info.Validate();
            if (!string.IsNullOrWhiteSpace(validation))
            {
                // Returning here keeps the dialog open, and the re-render after the click shows
                // the message in the alert.
                _error = validation;
                return;
            }

            // The caller awaiting the dialog gets the assembled model as the Ok result's data.
            MudDialog.Close(DialogResult.Ok(info));
        }
    }
}
