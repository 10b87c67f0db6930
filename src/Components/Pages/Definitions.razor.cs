/*
 * Backs a page that lists application users and lets an operator add, edit and delete them through
 * the injected database context, reporting each outcome as a snackbar message. The list is
 * reloaded from the database, ordered by username, after initialization and after every successful
 * save or delete. Editing works on a detached copy held in _editUser, and saving either inserts
 * that copy or updates the stored row. Both delete and save refuse changes that would leave no
 * active user.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Cloud;

namespace IxveRo.Components.Pages
{
    public partial class Definitions : ComponentBase
    {
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;

        private List<AppUser> _users = new();
        /// <summary>
        /// Null means no form is open; a user with Id 0 is a new, unsaved user.
        /// </summary>
        private AppUser? _editUser = null;

        /// <summary>
        /// Id of the single expanded row, so at most one row is open at a time.
        /// </summary>
        private int? _expandedUserId = null;

        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            _users = await DbContext.AppUsers.OrderBy(u => u.Username).ToListAsync();
        }

        private void ToggleAccordion(int userId)
        {
            // Clicking the open row closes it; clicking any other row opens that one instead.
            if (_expandedUserId == userId) _expandedUserId = null;
            else _expandedUserId = userId;
        }

        private void OnRowClick(TableRowClickEventArgs<AppUser> args)
        {
            if (args?.Item != null)
            {
                ToggleAccordion(args.Item.Id);
            }
        }

        private string GetRowClass(AppUser user, int rowNumber)
        {
            return "nx-prod-row" + (_expandedUserId == user.Id ? " nx-prod-row-expanded" : "");
        }

        private void NewUser()
        {
            _editUser = new AppUser { Role = "Kasiyer", IsActive = true };
        }

        private void EditUser(AppUser user)
        {
            // A field-by-field copy, because ToListAsync returns entities tracked by the context,
            // and editing them in place would be written by the next SaveChangesAsync even after
            // cancel. Password here holds the stored hash.
            _editUser = new AppUser
            {
                Id = user.Id,
                Username = user.Username,
                Password = user.Password,
                FullName = user.FullName,
                Role = user.Role,
                IsActive = user.IsActive
            };
        }

        private void CancelUser()
        {
            _editUser = null;
        }

        private async Task DeleteUserAsync(AppUser user)
        {
            // Blocks deletion when only one user exists, or when the target is active and no other
            // active user exists. With active A and inactive B, deleting A is refused while
            // deleting B is allowed.
            if (await DbContext.AppUsers.CountAsync() <= 1
                || (user.IsActive && !await DbContext.AppUsers.AnyAsync(u => u.IsActive && u.Id != user.Id)))
            {
                Snackbar.Add("Sistemde en az bir kullanıcı kalmalıdır.", Severity.Warning);
                return;
            }

            var result = await DialogService.ShowMessageBoxAsync(
                "Kullanıcıyı Sil",
                $"'{user.FullName ?? user.Username}' kullanıcısını silmek istediğinize emin misiniz?",
                yesText: "Sil", cancelText: "Vazgeç"
            );

            if (result == true)
            {
                var dbUser = await DbContext.AppUsers.FindAsync(user.Id);
                if (dbUser != null)
                {
                    DbContext.AppUsers.Remove(dbUser);
                    await DbContext.SaveChangesAsync();
                    // Clears expansion and edit state that still point at the removed id.
                    if (_expandedUserId == user.Id) _expandedUserId = null;
                    if (_editUser?.Id == user.Id) _editUser = null;
                    await LoadAsync();
                    Snackbar.Add("Kullanıcı silindi.", Severity.Success);
                }
            }
        }

        private async Task SaveUserAsync()
        {
            if (_editUser == null || string.IsNullOrWhiteSpace(_editUser.Username) || string.IsNullOrWhiteSpace(_editUser.Password))
            {
                Snackbar.Add("Kullanıcı adı ve şifre zorunludur.", Severity.Warning);
                return;
            }

            // The trimmed name is both checked for duplicates and stored. For a new user the Id is
            // 0, so the duplicate check excludes no existing row.
            var username = _editUser.Username.Trim();

            // Check duplicate username
            var duplicate = await DbContext.AppUsers.AnyAsync(u => u.Username == username && u.Id != _editUser.Id);
            if (duplicate)
            {
                Snackbar.Add("Bu kullanıcı adı zaten var.", Severity.Warning);
                return;
            }

            // Cannot deactivate the last active user
            if (!_editUser.IsActive)
            {
                var hasOtherActive = await DbContext.AppUsers.AnyAsync(u => u.IsActive && u.Id != _editUser.Id);
                if (!hasOtherActive)
                {
                    Snackbar.Add("Son aktif kullanıcı pasif yapılamaz.", Severity.Warning);
                    return;
                }
            }

            // Id 0 means the copy came from NewUser and is inserted; otherwise the stored row is
            // loaded and updated.
            if (_editUser.Id == 0)
            {
                _editUser.Username = username;
                _editUser.Password = PosPinHashHelper.ComputeHash(_editUser.Password)!;
                _editUser.CreatedAt = DateTime.UtcNow;
                DbContext.AppUsers.Add(_editUser);
            }
            else
            {
                var dbUser = await DbContext.AppUsers.FindAsync(_editUser.Id);
                if (dbUser == null)
                {
                    Snackbar.Add("Kullanıcı bulunamadı.", Severity.Error);
                    return;
                }
                dbUser.Username = username;
                // The form starts with the stored hash, so an untouched password matches it and is
                // kept; any other value is treated as a new plain password and hashed.
                if (_editUser.Password != dbUser.Password) dbUser.Password = PosPinHashHelper.ComputeHash(_editUser.Password)!;
                dbUser.FullName = _editUser.FullName ?? string.Empty;
                // A blank role falls back to the same default that NewUser assigns.
                dbUser.Role = string.IsNullOrWhiteSpace(_editUser.Role) ? "Kasiyer" : _editUser.Role;
                dbUser.IsActive = _editUser.IsActive;
            }

            await DbContext.SaveChangesAsync();
            // The form closes only after the save returns, so it keeps the entered values if
            // SaveChangesAsync throws.
            _editUser = null;
            await LoadAsync();
            Snackbar.Add("Kullanıcı kaydedildi.", Severity.Success);
        }
    }
}
