-- A sample of the SavedVariables file that the game addon writes: two accounts, each with its
-- public records, one split over two fragments and one holding an escaped quote.
EssentialHousingCommunitySavedVariables =
{
    ["Default"] = 
    {
        ["@HomeBuilder"] = 
        {
            ["$AccountWide"] = 
            {
                ["version"] = 1,
                ["PublicRecords"] = 
                {
                    ["Open House Lakeside Manor"] = 
                    {
                        [1] = "event=open house;date=2026-12-20;",
                        [2] = "note=all guests welcome",
                    },
                },
            },
        },
        ["@GuestWriter"] = 
        {
            ["$AccountWide"] = 
            {
                ["version"] = 1,
                ["PublicRecords"] = 
                {
                    ["Guest Journal Lakeside Manor"] = 
                    {
                        [1] = "signed=GuestWriter;text=\"Lovely gardens\"",
                    },
                },
            },
        },
    },
}
