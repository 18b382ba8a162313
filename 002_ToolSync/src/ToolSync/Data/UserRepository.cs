/*
 * Adds, updates, lists and deletes users, saving after each change, and looks up a user's full
 * name from a username.
 */
using Microsoft.EntityFrameworkCore;
using ToolSync.Models;

namespace ToolSync.Data;

public class UserRepository
{
    private readonly DatabaseContext _context;

    public UserRepository(DatabaseContext context)
    {
        _context = context;
    }

    public void AddOrUpdateUser(User user)
    {
        // The lookup is by Id, so a user with a new Id is inserted even if that username already
        // exists.
        var existingUser = _context.Users.Find(user.Id);
        if (existingUser == null)
        {
            _context.Users.Add(user);
        }
        else
        {
            var entry = _context.Entry(existingUser);
            entry.CurrentValues.SetValues(user);
        }

        Save();
    }

    public async Task<List<User>> GetAllUsersAsync()
    {
        return await _context.Users.ToListAsync();
    }
    
    public string? GetFullNameByUsername(string username)
    {
        // Returns the first match's full name, or null when no user has that username.
        return _context.Users
            .Where(u => u.Username == username)
            .Select(u => u.Fullname)
            .FirstOrDefault();
    }
    public void DeleteUser(User user)
    {
        _context.Users.Remove(user);
        Save();
    }

    public void Save()
    {
        _context.SaveChanges();
    }
}
