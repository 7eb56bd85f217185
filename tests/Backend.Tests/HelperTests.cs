/*
 * Unit tests of the library's standalone helpers, each built directly without a host. They cover
 * the endpoint cache over a fresh MemoryCache, AES round trips for text and bytes, and the
 * validation extensions. They also cover the reflection-based Mapper, snake-case table naming, and
 * stacked EF Core query filters on an in-memory database. Most assertions pin an edge case, so
 * each marks a behaviour that a change to the helper must keep or knowingly update.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using TORSATRA.Microservice.Common.Helpers.ConvertHelpers;
using TORSATRA.Microservice.Common.Helpers.EFHelpers;
using TORSATRA.Microservice.Common.Helpers.EncryptHelpers;
using TORSATRA.Microservice.Common.Helpers.ValidateHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;
using TORSATRA.Microservice.Common.Services.Services;
using Utilities.Helpers.MappingHelpers;

namespace Backend.Tests;

public class HelperTests
{
    /// <summary>
    /// A 32-character key and a 16-character IV; Hosts also uses them as SystemEncryptKey and
    /// SystemEncryptIV, so tokens made by one test host decrypt in another.
    /// </summary>
    public const string Key = "0123456789abcdef0123456789abcdef";
    public const string IV = "fedcba9876543210";

    [Fact]
    public async Task EndpointCache_IsEmptyThenUpdatedListedAndLookedUpByKey()
    {
        // An empty configuration and a new cache, so the service starts with no endpoints.
        var service = new CacheEndpointService(new MemoryCache(new MemoryCacheOptions()), new ConfigurationBuilder().Build());
        Assert.True(await service.IsNullOrEmpty());

        await service.UpdateEndpoints(new List<EndpointCacheDto>
        {
            new() { Key = "CreateAppLog", Method = "POST", Url = "http://logging/app-logs" },
            new() { Key = "GetUser", Method = "GET", Url = "http://identity/users" },
        });

        Assert.False(await service.IsNullOrEmpty());
        Assert.Equal("http://identity/users", (await service.GetEndpointByKey("GetUser")).Url);
        // An unknown key returns null rather than throwing.
        Assert.Null(await service.GetEndpointByKey("Missing"));
        // The expected listing keeps the order in which the endpoints were given.
        Assert.Equal(new[] { "CreateAppLog", "GetUser" }, (await service.GetEndpoints()).Select(x => x.Key));
    }

    [Fact]
    public async Task Aes_RoundTripsTextAndBytes_AndRefusesAKeyOfTheWrongLength()
    {
        string cipher = await EncryptHelper.EncryptText(Key, IV, "xin chào");
        // The cipher text must differ from the input, and it must decrypt back to the original
        // non-ASCII text exactly.
        Assert.NotEqual("xin chào", cipher);
        Assert.Equal("xin chào", await EncryptHelper.DecryptText(Key, IV, cipher));

        byte[] bytes = { 0, 1, 2, 250 };
        // Includes a byte above 127 so the byte round trip is checked past the ASCII range.
        Assert.Equal(bytes, await EncryptHelper.DecryptArray(Key, IV, await EncryptHelper.EncryptArray(Key, IV, bytes)));

        // A 5-character key is expected to raise a CryptographicException rather than being
        // padded.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => EncryptHelper.EncryptText("short", IV, "x"));
    }

    [Fact]
    public void Validation_AppliesEachRule()
    {
        // Whitespace-only text, DBNull and an empty list all count as empty, while the number 0
        // does not.
        Assert.True(ValidateHelper.IsNullOrEmpty("  "));
        Assert.True(ValidateHelper.IsNullOrEmpty((object)DBNull.Value));
        Assert.True(ValidateHelper.IsNullOrEmpty(new List<string>()));
        Assert.False(ValidateHelper.IsNullOrEmpty((object)0));

        // A trailing point is accepted, but a leading point without a digit before it is not.
        Assert.True("5.".IsValidDecimal());
        Assert.False(".5".IsValidDecimal());
        // The empty string passes IsValidNumber, whereas IsValidPhone below rejects it.
        Assert.True("".IsValidNumber());
        Assert.False("1a".IsValidNumber());
        // Hyphens and underscores are allowed inside, but not at the start.
        Assert.True("a-b_c".IsValidRegularString());
        Assert.False("_a".IsValidRegularString());
        Assert.True("Nguyễn Văn An 2".IsValidUnicodeString());
        // A double space between words is refused.
        Assert.False("An  Bình".IsValidUnicodeString());
        Assert.True("McDonald".IsValidUnicodeName());
        // Mixed case such as McDonald passes, but an all-capitals name is refused.
        Assert.False("JOHN".IsValidUnicodeName());

        Assert.True("a.b@example.com".IsValidEmail());
        // A trailing dot after the domain and the display-name form are both refused.
        Assert.False("a@example.com.".IsValidEmail());
        Assert.False("Ann <a@example.com>".IsValidEmail());
        Assert.True("(123) 456-7890".IsValidPhone());
        Assert.False("".IsValidPhone());
        // The +84 prefix is accepted; a 01 start, an eleven-digit number starting with 1, and
        // trailing text are refused.
        Assert.True("+84912345678".IsValidVietnamPhone());
        Assert.False("0112345678".IsValidVietnamPhone());
        Assert.False("10912345678".IsValidVietnamPhone());
        Assert.False("0912345678 ext".IsValidVietnamPhone());
        Assert.True(Guid.NewGuid().ToString().IsValidId());
        Assert.True("Abcdef1!".IsValidPassword());
        // Same shape as the accepted password but without a capital letter, so it fails.
        Assert.False("abcdefg1!".IsValidPassword());

        Assert.True("[1, 2]".IsValidJson());
        Assert.False("{\"a\": }".IsValidJson());
        // A bare number is refused even though it parses as JSON, while an array passes.
        Assert.False("1".IsValidJson());

        Assert.True(typeof(Person).IsCustomObjectType());
        Assert.False(typeof(string).IsCustomObjectType());
        Assert.True(typeof(List<Address>).IsEnumerableCustomObjectType());
        Assert.True(typeof(List<int>).IsEnumerableSystemType());
        // An int array is not counted by IsEnumerableType, unlike the List<int> above.
        Assert.False(typeof(int[]).IsEnumerableType());
    }

    /// <summary>
    /// Mapping pairs. PersonDto's defaults (Age 5, Secret "kept") show which values Mapper
    /// overwrites and which it leaves alone.
    /// </summary>
    public class Address { public string City { get; set; } = ""; }
    public class AddressDto { public string City { get; set; } = ""; }
    public class Person
    {
        public string Name { get; set; } = "";
        public int? Age { get; set; }
        [NotMapped] public string Secret { get; set; } = "";
        public Address Home { get; set; } = new();
        public List<Address> Others { get; set; } = new();
    }
    public class PersonDto
    {
        public string Name { get; set; } = "";
        public int? Age { get; set; } = 5;
        public string Secret { get; set; } = "kept";
        public AddressDto Home { get; set; } = new();
        public List<AddressDto> Others { get; set; } = new();
    }

    [Fact]
    public async Task Mapping_CopiesNestedObjectsAndLists_SkipsNotMapped_KeepsListOrder()
    {
        var people = new List<object>
        {
            new Person { Name = "An", Age = null, Secret = "s", Home = new() { City = "Hue" }, Others = { new() { City = "Hanoi" }, new() { City = "Vinh" } } },
            new Person { Name = "Binh", Age = 30 },
        };

        var result = await Mapper.Auto<PersonDto>(people);

        Assert.Equal(new[] { "An", "Binh" }, result.Select(x => x.Name));
        // The source's null Age replaces the DTO default of 5, so nulls are copied.
        Assert.Null(result[0].Age);
        Assert.Equal(30, result[1].Age);
        // The [NotMapped] Secret is not copied, so the DTO keeps its own default.
        Assert.Equal("kept", result[0].Secret);
        Assert.Equal("Hue", result[0].Home.City);
        // The nested Address list is mapped to AddressDto items in the same order.
        Assert.Equal(new[] { "Hanoi", "Vinh" }, result[0].Others.Select(x => x.City));
    }

    [Fact]
    public void TableNames_AreSnakeCaseWithTheLastWordPluralized()
    {
        // Words are split at capitals, joined with underscores, and only the last word is
        // pluralized.
        Assert.Equal("order_items", "OrderItem".ConvertCamelCaseToSnakeCasePlural());
    }

    public class Item
    {
        public int Id { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
    }

    private class FilterContext : DbContext
    {
        public DbSet<Item> Items => Set<Item>();

        /// <summary>
        /// The in-memory database is named after the class, so every FilterContext in the process
        /// shares the same store.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseInMemoryDatabase(nameof(FilterContext));

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Two separate AddQueryFilter calls; the test checks that they combine rather than the
            // second replacing the first.
            modelBuilder.Entity<Item>().AddQueryFilter(x => x.Active);
            modelBuilder.Entity<Item>().AddQueryFilter(x => !x.Deleted);
        }
    }

    [Fact]
    public async Task QueryFilters_AddedTwice_BothApply()
    {
        using var context = new FilterContext();
        context.Items.AddRange(
            new Item { Id = 1, Active = true },
            new Item { Id = 2, Active = false },
            new Item { Id = 3, Active = true, Deleted = true });
        await context.SaveChangesAsync();

        // Item 2 is inactive and item 3 is deleted, so only item 1 passes both filters.
        Assert.Equal(new[] { 1 }, await context.Items.Select(x => x.Id).ToListAsync());
    }
}
