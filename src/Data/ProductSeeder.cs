/*
 * Seed takes the context and returns without touching it.
 */
namespace IxveRo.Data;

public static class ProductSeeder
{
    public static void Seed(PelvaZaDbContext db)
    {
    }
}
