/*
 * Keeps four shopping carts and an active-cart index in memory and stores them as JSON in the app
 * data directory. LoadStateAsync reads the file once and accepts it only when it holds exactly
 * four carts. NotifyStateChanged raises OnStateChanged and schedules a debounced save.
 * SaveStateAsync serializes writes through a one-slot semaphore, while ClearAll empties the carts
 * and deletes the file instead of saving.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxveRo.Models;
using Microsoft.Maui.Storage;

namespace IxveRo.Services;

public class CartStateService
{
    /// <summary>
    /// Loading only replaces this array with one of length four, and ClearAll keeps its length, so
    /// indexes 0 to 3 stay valid.
    /// </summary>
    public List<CartItem>[] Carts { get; private set; } = {
        new List<CartItem>(),
        new List<CartItem>(),
        new List<CartItem>(),
        new List<CartItem>()
    };
    
    public int ActiveCartIndex { get; set; } = 0;
    
    public bool HasAnyItems => 
        Carts.Any(cart => cart != null && cart.Any(item => item != null && item.Quantity > 0));
    
    public event Action? OnStateChanged;
    
    private readonly string _stateFilePath = Path.Combine(FileSystem.AppDataDirectory, "cart_state.json");
    private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);
    private bool _isLoaded;
    /// <summary>
    /// Incremented on every notification so that only the newest pending save proceeds.
    /// </summary>
    private int _saveTicket;
    
    public async Task LoadStateAsync()
    {
        // 防止重复加载
        if (_isLoaded)
            return;
            
        try
        {
            if (File.Exists(_stateFilePath))
            {
                var json = await File.ReadAllTextAsync(_stateFilePath);
                var state = JsonSerializer.Deserialize<CartStateData>(json);
                // A missing array or any other cart count leaves the in-memory defaults untouched.
                if (state != null && state.Carts != null && state.Carts.Length == 4)
                {
                    // 确保每个购物车都被初始化
                    for (int i = 0; i < 4; i++)
                    {
                        if (state.Carts[i] == null)
                        {
                            state.Carts[i] = new List<CartItem>();
                        }
                    }
                    
                    Carts = state.Carts;
                    // An out-of-range stored index falls back to the first cart; for example, a
                    // stored 5 becomes 0.
                    ActiveCartIndex = state.ActiveCartIndex >= 0 && state.ActiveCartIndex < 4 
                        ? state.ActiveCartIndex : 0;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Cart load error: {ex.Message}");
        }
        finally
        {
            // Set in finally, so even an unreadable or corrupt file is never retried by later
            // calls.
            _isLoaded = true;
        }
    }
    
    public async Task SaveStateAsync()
    {
        // Prevents overlapping debounced or direct saves from writing the file at the same time.
        await _saveLock.WaitAsync();
        try
        {
            var state = new CartStateData
            {
                Carts = Carts,
                ActiveCartIndex = ActiveCartIndex
            };
            
            var json = JsonSerializer.Serialize(state);
            await File.WriteAllTextAsync(_stateFilePath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Cart save error: {ex.Message}");
        }
        finally
        {
            _saveLock.Release();
        }
    }
    
    public void ClearAll()
    {
        for (int i = 0; i < Carts.Length; i++)
        {
            Carts[i] = new List<CartItem>();
        }

        ActiveCartIndex = 0;
        
        // 删除状态文件
        try
        {
            if (File.Exists(_stateFilePath))
            {
                // With no file, the next load keeps the empty defaults.
                File.Delete(_stateFilePath);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Cart clear error: {ex.Message}");
        }
        
        OnStateChanged?.Invoke();
    }
    
    public void NotifyStateChanged()
    {
        OnStateChanged?.Invoke();
        // Three notifications within 120 ms take tickets 1, 2 and 3; after the delay, only ticket
        // 3 still matches and saves.
        var ticket = Interlocked.Increment(ref _saveTicket);
        _ = DebouncedSaveAsync(ticket);
    }

    private async Task DebouncedSaveAsync(int ticket)
    {
        try
        {
            await Task.Delay(120);
            if (ticket != Volatile.Read(ref _saveTicket))
            {
                return;
            }

            await SaveStateAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Cart debounce save error: {ex.Message}");
        }
    }
}

public class CartStateData
{
    /// <summary>
    /// Starts as four null entries; LoadStateAsync replaces any null entry with an empty list.
    /// </summary>
    public List<CartItem>[] Carts { get; set; } = new List<CartItem>[4];
    public int ActiveCartIndex { get; set; }
}
