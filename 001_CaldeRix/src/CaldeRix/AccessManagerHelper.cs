/*
 * Enforces a per-user daily edit quota kept in AccessManager rows. GetItem loads a user's row and,
 * once today's counter has reached MaxEditsPerDay, switches off the add, edit and delete flags on
 * the returned object. IncreaseEditCount advances that counter and saves it. Both call
 * AccessManagerSecurity.EnsureSchema first, and they compare only the calendar date of LastEdit
 * with DateTime.Now, so the quota restarts at local midnight.
 */
using System;

namespace CaldeRix;

public class AccessManagerHelper
{
    public static AccessManagerItem GetItem(String username)
    {
        AccessManagerSecurity.EnsureSchema();
        AccessManagerSecurity.PurgeExpiredAuthenticatorSteps();

        using (DataBase dataBase = DBHelper.GetDataBase())
        {
            AccessManager accessManager = new AccessManager(dataBase);
            accessManager.Filter("UserName", username);
            // Only the first matching row is used; when no row matches, the method falls through
            // and returns null.
            if (accessManager.Count() > 0)
            {
                AccessManagerItem item = accessManager.First();

                // Daily Edit
                if (item.MaxEditsPerDay != (-1))
                {
                    DateTime lastEdit = new DateTime(item.LastEdit.Year, item.LastEdit.Month, item.LastEdit.Day);
                    DateTime now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    // A counter left over from an earlier day does not block edits, even if it
                    // sits at the limit.
                    if ((lastEdit == now) && (item.CurrentDayEditCounter >= item.MaxEditsPerDay))
                    {
                        item.AddRecords = false;
                        item.DeleteRecords = false;
                        item.EditRecords = false;
                    }
                }

                return item;
            }
        }

        return null;
    }

    public static void IncreaseEditCount(String username)
    {
        AccessManagerSecurity.EnsureSchema();

        using (DataBase dataBase = DBHelper.GetDataBase())
        {
            AccessManager accessManager = new AccessManager(dataBase);
            accessManager.Filter("UserName", username);

            if (accessManager.Count() > 0)
            {
                AccessManagerItem item = accessManager.First();

                DateTime lastEdit = new DateTime(item.LastEdit.Year, item.LastEdit.Month, item.LastEdit.Day);
                DateTime now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                // On a new day the counter restarts at 0 and LastEdit moves to now; within the
                // same day LastEdit is not changed here.
                if (lastEdit != now)
                {
                    item.LastEdit = DateTime.Now;
                    item.CurrentDayEditCounter = 0;
                }

                if (item.MaxEditsPerDay != (-1))
                {
                    // The counter is capped at the limit: with MaxEditsPerDay 5 and a counter of
                    // 5, it stays 5.
                    item.CurrentDayEditCounter = Math.Min(item.CurrentDayEditCounter + 1, item.MaxEditsPerDay);
                }
                else
                    item.CurrentDayEditCounter++;

                accessManager.Save();
            }
        }

        // Runs whether or not a matching user was found.
        SystemHealthService.Invalidate();
    }
}
