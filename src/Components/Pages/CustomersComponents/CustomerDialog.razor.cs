/*
 * Shows a dialog for creating or editing a customer, together with an account statement for an
 * existing one. When a Customer is passed in, its fields are copied into editModel, the balance is
 * re-read from the database, and credit-account sales and collections are merged into one ledger
 * ordered newest first. Save validates the form, then either updates the stored row or adds
 * editModel as a new customer, saves changes, and closes the dialog with an Ok result. A failed
 * save leaves the dialog open and shows the error in a snackbar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages.CustomersComponents
{
    public partial class CustomerDialog : ComponentBase
    {
        [Inject]
        private PelvaZaDbContext DbContext { get; set; } = null!;

        [Inject]
        private ISnackbar Snackbar { get; set; } = null!;

        [CascadingParameter]
        private IMudDialogInstance? MudDialog { get; set; }

        [Parameter]
        public Customer? Customer { get; set; }

        /// <summary>
        /// The form edits this copy, so the passed Customer stays unchanged until Save; in create
        /// mode this same object is the entity that gets added.
        /// </summary>
        private Customer editModel = new();
        private MudForm form = null!;
        private bool isValid;

        /// <summary>
        /// One statement line: IsDebt is true for credit-account sales and false for collections.
        /// </summary>
        private sealed class LedgerRow
        {
            public DateTime Date { get; set; }
            public bool IsDebt { get; set; }
            public decimal Amount { get; set; }
            public string Document { get; set; } = "";
            public string Detail { get; set; } = "";
        }

        private readonly List<LedgerRow> _ledger = new();

        /// <summary>
        /// Edit mode holds exactly when the caller supplied a Customer parameter.
        /// </summary>
        private bool isEditMode => Customer != null;

        protected override async Task OnInitializedAsync()
        {
            if (isEditMode)
            {
                editModel = new Customer
                {
                    Id = Customer!.Id,
                    Name = Customer.Name,
                    Phone = Customer.Phone,
                    Email = Customer.Email,
                    Address = Customer.Address,
                    TaxOffice = Customer.TaxOffice,
                    TaxNumber = Customer.TaxNumber,
                    CreditLimit = Customer.CreditLimit,
                    CurrentBalance = Customer.CurrentBalance,
                    IsActive = Customer.IsActive
                };
                // The balance is read again without tracking, so the dialog shows the stored value
                // rather than the one held by the passed object; if the row no longer exists, the
                // copied balance is kept.
                var fresh = await DbContext.Customers.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == Customer.Id);
                if (fresh != null)
                    editModel.CurrentBalance = fresh.CurrentBalance;

                await LoadLedgerAsync(Customer.Id);
            }
            else
            {
                // New customers start active with a zero credit limit and a zero balance.
                editModel.IsActive = true;
                editModel.CreditLimit = 0;
                editModel.CurrentBalance = 0;
            }
        }

        private async Task LoadLedgerAsync(int customerId)
        {
            // Clearing first keeps a repeated load from duplicating rows.
            _ledger.Clear();

            // Only sales paid on the credit account count as debt; sales with other payment
            // methods are left out of the ledger.
            var credits = await DbContext.Sales.AsNoTracking()
                .Where(s => s.CustomerId == customerId && s.PaymentMethod == PaymentMethod.CreditAccount)
                .OrderByDescending(s => s.Date)
                .ToListAsync();
            foreach (var s in credits)
            {
                _ledger.Add(new LedgerRow
                {
                    Date = s.Date,
                    IsDebt = true,
                    Amount = s.TotalAmount,
                    Document = $"Satış #{s.Id}",
                    Detail = "Veresiye"
                });
            }

            var collections = await DbContext.CustomerCollections.AsNoTracking()
                .Where(c => c.CustomerId == customerId)
                .OrderByDescending(c => c.Date)
                .ToListAsync();
            foreach (var c in collections)
            {
                // Detail is the payment type plus the nonzero parts, e.g. PaymentType "X" with
                // CashAmount 50 and CreditCardAmount 0 gives "X • Nakit ₺50.00", with separators
                // following the current culture.
                var parts = c.PaymentType;
                if (c.CashAmount > 0) parts += $" • Nakit ₺{c.CashAmount:N2}";
                if (c.CreditCardAmount > 0) parts += $" • Kart ₺{c.CreditCardAmount:N2}";

                _ledger.Add(new LedgerRow
                {
                    Date = c.Date,
                    IsDebt = false,
                    Amount = c.TotalAmount,
                    Document = string.IsNullOrWhiteSpace(c.HuginReceiptNo)
                        ? c.CollectionId
                        : "Fiş " + c.HuginReceiptNo,
                    Detail = parts
                });
            }

            // Debts and collections were each loaded in their own order, so this sort merges them
            // into a single list, newest first.
            _ledger.Sort((a, b) => b.Date.CompareTo(a.Date));
        }

        private void OnValidChanged(bool valid)
        {
            isValid = valid;
        }

        private void Cancel()
        {
            MudDialog?.Cancel();
        }

        private async Task Save()
        {
            // Validate runs every field rule before IsValid is read.
            await form.Validate();
            if (form.IsValid)
            {
                try
                {
                    if (isEditMode)
                    {
                        // FindAsync returns a tracked entity; if it is not found, nothing is
                        // changed, but the save still runs and the dialog still closes with Ok.
                        var customer = await DbContext.Customers.FindAsync(editModel.Id);
                        if (customer != null)
                        {
                            customer.Name = editModel.Name;
                            customer.Phone = editModel.Phone;
                            customer.Email = editModel.Email;
                            customer.Address = editModel.Address;
                            customer.TaxOffice = editModel.TaxOffice;
                            customer.TaxNumber = editModel.TaxNumber;
                            customer.CreditLimit = editModel.CreditLimit;
                            customer.CurrentBalance = editModel.CurrentBalance;
                            customer.IsActive = editModel.IsActive;
                            customer.UpdatedAt = DateTime.UtcNow;
                            DbContext.Customers.Update(customer);
                        }
                    }
                    else
                    {
                        // CreatedAt is set only on creation, and UpdatedAt only on edit, both in
                        // UTC.
                        editModel.CreatedAt = DateTime.UtcNow;
                        DbContext.Customers.Add(editModel);
                    }
                    await DbContext.SaveChangesAsync();
                    MudDialog?.Close(DialogResult.Ok(true));
                }
                catch (Exception ex)
                {
                    // The dialog stays open, so the user can correct the input and save again.
                    Snackbar.Add($"Müşteri kaydedilemedi: {ex.Message}", Severity.Error);
                }
            }
        }
    }
}
