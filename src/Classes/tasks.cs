/*
 * Builds and refreshes the Discord messages that track an alliance war. Alliance and player data
 * come from `Api`, and stored war state comes from `SQL`: wars, per-player points, coordinates,
 * shields, cooldowns and reservations. Each war image is drawn with ImageMagick onto a template
 * and written to a fixed PNG file in the working directory, which the send, edit and end methods
 * then attach. The generator must therefore finish before the file is read. Target-list and
 * dashboard embeds are rebuilt from scratch on every call. Edit methods recover their stored war
 * by the Discord message id, while the send methods work from the alliance's current opponent.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Discord;
using Discord.Commands;
using Discord.Interactions;
using Newtonsoft.Json.Linq;
using ImageMagick;
using Microsoft.Extensions.Configuration;
using Objects;
using SQLite;
using API;
using System.Threading.Tasks;

namespace TASKS{
/// <summary>
/// Every method goes through the same three members: the static `config`, and the `SQL` and `Api`
/// instances created with each module object. Nothing else is kept between calls except the image
/// files written to disk.
/// </summary>
public class Tasks : InteractionModuleBase<SocketInteractionContext> {
		
		/// <summary>
		/// Loaded once per process, from `config.yml` in the application base directory, when the
		/// type is first used. It is read for `settings:allianceid`, `settings:cdn`,
		/// `settings:roleid` and `settings:botname`.
		/// </summary>
		public static IConfigurationRoot config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddYamlFile("config.yml").Build();
		/// <summary>
		/// Each module instance gets its own `SQL` helper. Every stored war, point, coordinate,
		/// shield and cooldown lookup in this class goes through it.
		/// </summary>
		public SQL SQL = new SQL();
		/// <summary>
		/// Each module instance gets its own `Api` helper. All alliance and user data, such as
		/// members, emblems, war points and planets, is fetched through it on every call, with no
		/// caching here.
		/// </summary>
		public Api Api = new Api();
        /// <summary>
        /// Sends `message` privately to `user` and reports the outcome as one of three fixed
        /// strings rather than throwing for a rejected send. `user` must be non-null, because
        /// `IsBot` is read before anything else.
        /// </summary>
        public async Task<string> Dm(IGuildUser user = null, [Remainder] string message = null)
        {
            // Bots are skipped before a DM channel is opened, so no request is made for them.
            if (!user.IsBot)
            {
                // Opening the channel sits outside the try block, so a failure here propagates to
                // the caller instead of becoming "Impossible".
                var dmChannel = await user.CreateDMChannelAsync();
                // Only the send is guarded. An HTTP error raised by Discord while delivering the
                // message is turned into the "Impossible" result.
                try{
                	await dmChannel.SendMessageAsync(message);
                } catch(Discord.Net.HttpException) {
                	return "Impossible";
                }
               
                // Reached only when the send completed without an HTTP exception.
                return "Succes";
            }
            return "User is bot";
        }
    /// <summary>
    /// Renders the war scoreboard to `output.png`. It fetches both alliances and works out each
    /// member's points for this war. It keeps the top four per side and composes flags, names,
    /// totals, avatars, a countdown and the knockout bar onto `wartemplate.png`. `status` selects
    /// the variant: "starting" zeroes player points, "victory" or "defeat" adds a caption and hides
    /// the timer, and any other value draws the plain running board.
    /// </summary>
    public async Task GenerateWarImage(Objects.War war, string status){

    	// Our side is always the configured alliance id. The enemy side comes from the stored
    	// war's `Enemies` id, not from the alliance's current opponent.
    	Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
    	Alliance enemies = await Api.GetAlliance(war.Enemies);
    	string Victory = "";
    	string Defeat = "";
    	bool start = false;

    	// Unrecognised statuses, such as "in progress", leave both captions empty and `start`
    	// false, so they render the ordinary running board.
    	switch(status) {
    		case "starting":
    			start = true;
    			break;
    		case "victory":
    			Victory = "Victory";
    			break;
    		case "defeat":
    			Defeat = "Defeat";
    			break;
    	}

    	// Initializes the ImageMagick library before any image or caption is created. This runs on
    	// every call.
    	MagickNET.Initialize();

    	// The emblem arrives as a JSON object and is converted to `Emblem` so its `Shape`,
    	// `Pattern` and `Icon` can build the flag file name.
    	Emblem eneemblem = enemies.Emblem.ToObject<Emblem>();
        Emblem allyemblem = alliance.Emblem.ToObject<Emblem>();

    	// Caption layouts are set only by these read settings. Each one fixes the font, colour,
    	// alignment and box size, and the caption text is drawn inside that box. This one is the
    	// cyan victory word in a 125×40 box.
    	MagickReadSettings settingsvictory = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.Center,
		    FontPointsize    = 32,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.Cyan,
		    Height           = 40,
		    Width            = 125
		};

		// Same box as the victory caption but filled red. Both are composited at the same spot,
		// and for statuses other than "defeat" the text is empty.
		MagickReadSettings settingsdefeat = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.Center,
		    FontPointsize    = 32,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.Red,
		    Height           = 40,
		    Width            = 125
		};

		// Alliance names use a wide, short 136×11 centred box at 10 pt.
		MagickReadSettings settingsnames = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.Center,
		    FontPointsize    = 10,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.White,
		    Height           = 11,
		    Width            = 136
		};

		// The countdown and both "K.O." labels share these 9 pt, 56×9 settings.
		MagickReadSettings settingstimer = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.Center,
		    FontPointsize    = 9,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.White,
		    Height           = 9,
		    Width            = 56
		};

		// Alliance totals are left-aligned with West gravity so they grow away from the left flag.
		// The enemy settings below mirror this with East gravity.
		MagickReadSettings settingspointsally = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.West,
		    FontPointsize    = 12,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.Cyan,
		    Height           = 50,
		    Width            = 150
		};

		MagickReadSettings settingspointsene = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.East,
		    FontPointsize    = 12,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.Cyan,
		    Height           = 50,
		    Width            = 150
		};

		// Shared by every per-player text line: name, level, rank and points. All are left-aligned
		// in a 200×9 box.
		MagickReadSettings settingsplayernames = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.West,
		    FontPointsize    = 9,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.DarkCyan,
		    Height           = 9,
		    Width            = 200
		};

		// A war is treated as lasting 72 hours. `tm` is the time left: for example, 30h05m09s
		// elapsed gives 41:54:51 remaining.
		TimeSpan maxwartime = new TimeSpan(72, 0, 0);
		TimeSpan tm = maxwartime - (DateTime.Now - war.WarStartAt);
		TimeSpan warStartedSince = DateTime.Now - war.WarStartAt;

		// Formats with "N" and no decimals, using comma grouping, so 12345 prints as "12,345".
		NumberFormatInfo separator = new NumberFormatInfo() { NumberDecimalDigits = 0, NumberGroupSeparator = "," };

		List<AllianceUser> enuser = new List<AllianceUser>();

		// Each enemy member is converted from JSON, has its war score worked out, and gets its
		// avatar from a separate user lookup. That is one SQL call and one API call per member.
		foreach(JObject membre in enemies.Members){

			AllianceUser user = membre.ToObject<AllianceUser>();
			// Gets the points stored for this player in this war. The current total minus this
			// stored value is what the board shows as earned during the war.
			int WarPoints = await SQL.GetPlayerPoints(war.Id, user.Id);
			// For a starting board every player shows 0, whatever the SQL value.
			if (start) {
				user.TotalWarPoints = 0;
			} else {
				// For example, a current total of 15000 with 12000 stored shows 3000 for this war.
				user.TotalWarPoints -= WarPoints;
			}
			// The avatar comes from the full user record, because the alliance member entry is
			// used only for name, level, role and points.
			User temp = await Api.GetUserWithId(user.Id);
			user.Avatar = temp.Avatar;
			enuser.Add(user);
		}

		// Sorts ascending by war points, then level, then reverses the whole list. The result is
		// highest points first, with ties broken by higher level: 3000/L40, 3000/L35, 1200/L50.
		List<AllianceUser> enemiesmembers = enuser.OrderBy(user => user.TotalWarPoints).ThenBy(user => user.Level).Reverse().ToList();

		List<AllianceUser> aluser = new List<AllianceUser>();

		// Repeats the enemy processing for our own members, with the same point subtraction and
		// avatar lookup.
		foreach(JObject membre in alliance.Members){

			AllianceUser user = membre.ToObject<AllianceUser>();
			int WarPoints = await SQL.GetPlayerPoints(war.Id, user.Id);
			if (start) {
				user.TotalWarPoints = 0;
			} else {
				user.TotalWarPoints -= WarPoints;
			}
			User temp = await Api.GetUserWithId(user.Id);
			user.Avatar = temp.Avatar;
			aluser.Add(user);
		}

		List<AllianceUser> alliancemembers = aluser.OrderBy(user => user.TotalWarPoints).ThenBy(user => user.Level).Reverse().ToList();

		// Builds rank labels for the four top allies in display order. Role 0 maps to General, 1
		// to Captain and 2 to Private.
		List<string> allyranks = new List<String>();

		// `ElementAt(0..3)` requires at least four members on each side. Fewer throws
		// `ArgumentOutOfRangeException` here, before any drawing starts.
		for(int i = 0; i < 4; i++){
			switch(alliancemembers.ElementAt(i).AllianceRole)
            {
				case 0:
					allyranks.Add("General");
					break;
				case 1:
					allyranks.Add("Captain");
					break;
				case 2:
					allyranks.Add("Private");
					break;
			}
		}

		List<string> eneranks = new List<String>();

		// Same rank mapping for the top four enemies, read from the sorted enemy list.
		for(int i = 0; i < 4; i++){
			switch(enemiesmembers.ElementAt(i).AllianceRole)
            {
				case 0:
					eneranks.Add("General");
					break;
				case 1:
					eneranks.Add("Captain");
					break;
				case 2:
					eneranks.Add("Private");
					break;
			}
		}

		// Whole hours are truncated from the remaining time and the minutes and seconds are
		// appended. With 41h54m51s left, the display is "41:54:51", and hours above 24 are kept
		// rather than rolled into days.
		int tmtotalhours = (int)tm.TotalHours;
		string timeForDisplay = tmtotalhours + tm.ToString(@"\:mm\:ss");

		// Caps elapsed time at 72 hours so the knockout formula never sees a duration beyond the
		// war length.
		if(warStartedSince > maxwartime){
			warStartedSince = maxwartime;
		}

		// The bar compares each side's war-score gain since the war started, passing elapsed whole
		// hours. Positive favours our alliance, negative the enemy.
		float knockoutbar = await CalculateKnockoutBar(alliance.WarPoints - war.AlliesStartPoints, enemies.WarPoints - war.EnemiesStartPoints, (int) warStartedSince.TotalHours);

		// Any value beyond ±100 is pinned to ±101. At that value the bar covers the whole track in
		// the pixel maths below.
		if(knockoutbar > 100)
		{
			knockoutbar = 101;
		}

		if(knockoutbar < -100)
		{
			knockoutbar = -101;
		}			

		// Every image, caption and avatar is opened in one nested `using` chain. All of them are
		// disposed together once `output.png` has been written. Remote flags and avatars are read
		// while the chain is being entered, so one unreachable URL aborts the whole render.
		using(MagickImage template = new MagickImage("wartemplate.png")){

			using(MagickImage knockout = new MagickImage("knockoutbar.png")){

			using(MagickImage allybar = new MagickImage("allybar.png")){
				// A single "K.O." caption is composited twice, once at each end of the knockout
				// bar.
				using( MagickImage ko = new MagickImage("caption:K.O.", settingstimer ) ){

					using(MagickImage wp = new MagickImage("wp.png")){

						using(MagickImage lvl = new MagickImage("lvl.png")){

							using(MagickImage timer = new MagickImage("timer.png")){

								using( MagickImage time = new MagickImage("caption:" + timeForDisplay, settingstimer ) ){

									using( MagickImage vic = new MagickImage("caption:" + Victory, settingsvictory ) ){

										using( MagickImage def = new MagickImage("caption:" + Defeat, settingsdefeat ) ){

											// The flag is read from `settings:cdn`. Its file name
											// is built from the emblem's shape, pattern and icon.
											using(MagickImage ally = new MagickImage($"{config["settings:cdn"]}/content/img/alliance_flag/AllianceLogos/flag_{allyemblem.Shape}_{allyemblem.Pattern}_{allyemblem.Icon}.png")){

												using( MagickImage allyname = new MagickImage("caption:" + alliance.Name, settingsnames ) ){

													// The alliance total shown is its war-point gain
													// since the war began, not its lifetime score.
													using( MagickImage allypoints = new MagickImage("caption:"+ (alliance.WarPoints - war.AlliesStartPoints).ToString("N", separator), settingspointsally ) ){

														// Ally row 1 is the highest-scoring member: avatar,
														// name, level, rank and war points. Rows 2 to 4
														// follow the same pattern with the next indices.
														using(MagickImage ally1 = new MagickImage(alliancemembers.ElementAt(0).Avatar)){

															using( MagickImage allyname1 = new MagickImage("caption:" + alliancemembers.ElementAt(0).Name, settingsplayernames ) ){

																using( MagickImage allylvl1 = new MagickImage($"caption:{alliancemembers.ElementAt(0).Level}", settingsplayernames ) ){

																	using( MagickImage allyrank1 = new MagickImage("caption:" + allyranks.ElementAt(0), settingsplayernames ) ){

																		using( MagickImage allywp1 = new MagickImage("caption:" + alliancemembers.ElementAt(0).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){

																			using(MagickImage ally2 = new MagickImage(alliancemembers.ElementAt(1).Avatar)){

																				using( MagickImage allyname2 = new MagickImage("caption:" + alliancemembers.ElementAt(1).Name, settingsplayernames ) ){

																					using( MagickImage allylvl2 = new MagickImage($"caption:{alliancemembers.ElementAt(1).Level}", settingsplayernames ) ){

																						using( MagickImage allyrank2 = new MagickImage("caption:" + allyranks.ElementAt(1), settingsplayernames ) ){

																							using( MagickImage allywp2 = new MagickImage("caption:" + alliancemembers.ElementAt(1).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){

																								using(MagickImage ally3 = new MagickImage(alliancemembers.ElementAt(2).Avatar)){

																									using( MagickImage allyname3 = new MagickImage("caption:" + alliancemembers.ElementAt(2).Name, settingsplayernames ) ){

																										using( MagickImage allylvl3 = new MagickImage($"caption:{alliancemembers.ElementAt(2).Level}", settingsplayernames ) ){

																											using( MagickImage allyrank3 = new MagickImage("caption:" + allyranks.ElementAt(2), settingsplayernames ) ){

																												using( MagickImage allywp3 = new MagickImage("caption:" + alliancemembers.ElementAt(2).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){

																													using(MagickImage ally4 = new MagickImage(alliancemembers.ElementAt(3).Avatar)){

																														using( MagickImage allyname4 = new MagickImage("caption:" + alliancemembers.ElementAt(3).Name, settingsplayernames ) ){

																															using( MagickImage allylvl4 = new MagickImage($"caption:{alliancemembers.ElementAt(3).Level}", settingsplayernames ) ){

																																using( MagickImage allyrank4 = new MagickImage("caption:" + allyranks.ElementAt(3), settingsplayernames ) ){

																																	using( MagickImage allywp4 = new MagickImage("caption:" + alliancemembers.ElementAt(3).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){

																																		// Enemy flag and totals are built exactly like the
																																		// ally ones, from the enemy emblem and start points.
																																		using(MagickImage ene = new MagickImage($"{config["settings:cdn"]}/content/img/alliance_flag/AllianceLogos/flag_{eneemblem.Shape}_{eneemblem.Pattern}_{eneemblem.Icon}.png")){

																																			using( MagickImage enename = new MagickImage("caption:" + enemies.Name, settingsnames ) ){

																																				using( MagickImage enepoints = new MagickImage("caption:"+ (enemies.WarPoints - war.EnemiesStartPoints).ToString("N", separator), settingspointsene ) ){

																																					// Enemy rows 1 to 4 mirror the ally rows, drawn from
																																					// the sorted enemy list and the enemy rank labels.
																																					using(MagickImage ene1 = new MagickImage(enemiesmembers.ElementAt(0).Avatar)){

																																						using( MagickImage enename1 = new MagickImage("caption:" + enemiesmembers.ElementAt(0).Name, settingsplayernames ) ){

																																							using( MagickImage enelvl1 = new MagickImage($"caption:{enemiesmembers.ElementAt(0).Level}", settingsplayernames ) ){

																																								using( MagickImage enerank1 = new MagickImage("caption:" + eneranks.ElementAt(0), settingsplayernames ) ){

																																									using( MagickImage enewp1 = new MagickImage("caption:" + enemiesmembers.ElementAt(0).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){

																																										using(MagickImage ene2 = new MagickImage(enemiesmembers.ElementAt(1).Avatar)){

																																											using( MagickImage enename2 = new MagickImage("caption:" + enemiesmembers.ElementAt(1).Name, settingsplayernames ) ){

																																												using( MagickImage enelvl2 = new MagickImage($"caption:{enemiesmembers.ElementAt(1).Level}", settingsplayernames ) ){

																																													using( MagickImage enerank2 = new MagickImage("caption:" + eneranks.ElementAt(1), settingsplayernames ) ){

																																														using( MagickImage enewp2 = new MagickImage("caption:" + enemiesmembers.ElementAt(1).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){

																																															using(MagickImage ene3 = new MagickImage(enemiesmembers.ElementAt(2).Avatar)){

																																																using( MagickImage enename3 = new MagickImage("caption:" + enemiesmembers.ElementAt(2).Name, settingsplayernames ) ){

																																																	using( MagickImage enelvl3 = new MagickImage($"caption:{enemiesmembers.ElementAt(2).Level}", settingsplayernames ) ){

																																																		using( MagickImage enerank3 = new MagickImage("caption:" + eneranks.ElementAt(2), settingsplayernames ) ){

																																																			using( MagickImage enewp3 = new MagickImage("caption:" + enemiesmembers.ElementAt(2).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){

																																																				using(MagickImage ene4 = new MagickImage(enemiesmembers.ElementAt(3).Avatar)){

																																																					using( MagickImage enename4 = new MagickImage("caption:" + enemiesmembers.ElementAt(3).Name, settingsplayernames ) ){

																																																						using( MagickImage enelvl4 = new MagickImage($"caption:{enemiesmembers.ElementAt(3).Level}", settingsplayernames ) ){

																																																							using( MagickImage enerank4 = new MagickImage("caption:" + eneranks.ElementAt(3), settingsplayernames ) ){

																																																								using( MagickImage enewp4 = new MagickImage("caption:" + enemiesmembers.ElementAt(3).TotalWarPoints.ToString("N", separator), settingsplayernames ) ){


																																																									// Icons and avatars are normalised to fixed sizes so
																																																									// they fit the template slots: 65 px flags, 50 px
																																																									// avatars and small 22–24 px icons.
																																																									timer.Resize(23, 23);
																																																									ally.Resize(65, 65);
																																																									ally1.Resize(50, 50);
																																																									ally2.Resize(50, 50);
																																																									ally3.Resize(50, 50);
																																																									ally4.Resize(50, 50);
																																																									ene.Resize(65, 65);
																																																									ene1.Resize(50, 50);
																																																									ene2.Resize(50, 50);
																																																									ene3.Resize(50, 50);
																																																									ene4.Resize(50, 50);
																																																									wp.Resize(22, 22);
																																																									lvl.Resize(24, 24);
																																																									// Maps the bar value onto ±225 pixels. For example,
																																																									// 50 becomes 112.5, which `Convert.ToInt32` rounds
																																																									// to 112, and ±101 becomes ±227.
																																																									int pixels = Convert.ToInt32((knockoutbar / 100d) * 225d);
																																																									// The ally bar width is 226 plus the offset: 226 at
																																																									// an even score, 453 at +101, and at least 1 px when
																																																									// heavily negative (for example, −227 becomes 1).
																																																									MagickGeometry size = new MagickGeometry((uint)Math.Max(1, 226 + pixels), 19);
																																																									// Only the width should change. Without ignoring the
																																																									// aspect ratio, Resize would scale the height along
																																																									// with it.
																																																									size.IgnoreAspectRatio = true;
																																																									allybar.Resize(size);
																																																									// The ally fill is drawn before the knockout frame
																																																									// so the frame overlays it. Swapping the two lines
																																																									// would hide the frame edges under the bar.
																																																									template.Composite(allybar, 131, 87, CompositeOperator.Over);
																																																									template.Composite(knockout, 127, 83, CompositeOperator.Over);
																																																									template.Composite(ko, 108, 70, CompositeOperator.Over);
																																																									template.Composite(ko, 550, 70, CompositeOperator.Over);
																																																									// Victory and defeat share one spot. Only the
																																																									// caption matching the status carries text.
																																																									template.Composite(vic, 297, 30, CompositeOperator.Over);
																																																									template.Composite(def, 297, 30, CompositeOperator.Over);
																																																									// The countdown is hidden once a war is decided.
																																																									// "starting" and every other status show it.
																																																									if(status != "victory" && status != "defeat") {
																																																										template.Composite(timer, 310, 30, CompositeOperator.Over);
																																																										template.Composite(time, 328, 40, CompositeOperator.Over);
																																																									}
																																																									// Ally header: the flag, then the name beneath it,
																																																									// then the gained-points total.
																																																									template.Composite(ally, 44, 20, CompositeOperator.Over);
																																																									template.Composite(allyname, 9, 90, CompositeOperator.Over);
																																																									template.Composite(allypoints, 70, 100, CompositeOperator.Over);
																																																									// Player rows are 80 px apart, at y = 169, 249, 329
																																																									// and 409. Name and rank sit at x = 74, and level
																																																									// and points sit 55–57 px below each row's top.
																																																									template.Composite(ally1, 19, 169, CompositeOperator.Over);
																																																									template.Composite(allyname1, 74, 171, CompositeOperator.Over);
																																																									template.Composite(allylvl1, 48, 226, CompositeOperator.Over);
																																																									template.Composite(allyrank1, 74, 196, CompositeOperator.Over);
																																																									template.Composite(allywp1, 116, 226, CompositeOperator.Over);
																																																									template.Composite(ally2, 19, 249, CompositeOperator.Over);
																																																									template.Composite(allyname2, 74, 251, CompositeOperator.Over);
																																																									template.Composite(allylvl2, 48, 304, CompositeOperator.Over);
																																																									template.Composite(allyrank2, 74, 276, CompositeOperator.Over);
																																																									template.Composite(allywp2, 116, 304, CompositeOperator.Over);
																																																									template.Composite(ally3, 19, 329, CompositeOperator.Over);
																																																									template.Composite(allyname3, 74, 331, CompositeOperator.Over);
																																																									template.Composite(allylvl3, 48, 384, CompositeOperator.Over);
																																																									template.Composite(allyrank3, 74, 356, CompositeOperator.Over);
																																																									template.Composite(allywp3, 116, 384, CompositeOperator.Over);
																																																									template.Composite(ally4, 19, 409, CompositeOperator.Over);
																																																									template.Composite(allyname4, 74, 411, CompositeOperator.Over);
																																																									template.Composite(allylvl4, 48, 464, CompositeOperator.Over);
																																																									template.Composite(allyrank4, 74, 436, CompositeOperator.Over);
																																																									template.Composite(allywp4, 116, 464, CompositeOperator.Over);
																																																									// The enemy side reuses the ally offsets shifted
																																																									// right. Rows start at x = 382, with text at 437 and
																																																									// points at 479.
																																																									template.Composite(ene, 603, 20, CompositeOperator.Over);
																																																									template.Composite(enename, 568, 90, CompositeOperator.Over);
																																																									template.Composite(enepoints, 494, 100, CompositeOperator.Over);
																																																									template.Composite(ene1, 382, 169, CompositeOperator.Over);
																																																									template.Composite(enename1, 437, 171, CompositeOperator.Over);
																																																									template.Composite(enelvl1, 411, 226, CompositeOperator.Over);
																																																									template.Composite(enerank1, 437, 196, CompositeOperator.Over);
																																																									template.Composite(enewp1, 479, 226, CompositeOperator.Over);
																																																									template.Composite(ene2, 382, 249, CompositeOperator.Over);
																																																									template.Composite(enename2, 437, 251, CompositeOperator.Over);
																																																									template.Composite(enelvl2, 411, 304, CompositeOperator.Over);
																																																									template.Composite(enerank2, 437, 276, CompositeOperator.Over);
																																																									template.Composite(enewp2, 479, 304, CompositeOperator.Over);
																																																									template.Composite(ene3, 382, 329, CompositeOperator.Over);
																																																									template.Composite(enename3, 437, 331, CompositeOperator.Over);
																																																									template.Composite(enelvl3, 411, 384, CompositeOperator.Over);
																																																									template.Composite(enerank3, 437, 356, CompositeOperator.Over);
																																																									template.Composite(enewp3, 479, 384, CompositeOperator.Over);
																																																									template.Composite(ene4, 382, 409, CompositeOperator.Over);
																																																									template.Composite(enename4, 437, 411, CompositeOperator.Over);
																																																									template.Composite(enelvl4, 411, 464, CompositeOperator.Over);
																																																									template.Composite(enerank4, 437, 436, CompositeOperator.Over);
																																																									template.Composite(enewp4, 479, 464, CompositeOperator.Over);
																																																									// The war-point icon is stamped once per row on each
																																																									// side, plus once beside each alliance total.
																																																									template.Composite(wp, 87, 214, CompositeOperator.Over);
																																																									template.Composite(wp, 87, 294, CompositeOperator.Over);
																																																									template.Composite(wp, 87, 374, CompositeOperator.Over);
																																																									template.Composite(wp, 87, 454, CompositeOperator.Over);
																																																									template.Composite(wp, 450, 214, CompositeOperator.Over);
																																																									template.Composite(wp, 450, 294, CompositeOperator.Over);
																																																									template.Composite(wp, 450, 374, CompositeOperator.Over);
																																																									template.Composite(wp, 450, 454, CompositeOperator.Over);
																																																									template.Composite(wp, 40, 110, CompositeOperator.Over);
																																																									template.Composite(wp, 649, 110, CompositeOperator.Over);
																																																									// Level icons go beside the per-row level number, at
																																																									// x = 19 for allies and 382 for enemies.
																																																									template.Composite(lvl, 19, 214, CompositeOperator.Over);
																																																									template.Composite(lvl, 19, 294, CompositeOperator.Over);
																																																									template.Composite(lvl, 19, 374, CompositeOperator.Over);
																																																									template.Composite(lvl, 19, 454, CompositeOperator.Over);
																																																									template.Composite(lvl, 382, 214, CompositeOperator.Over);
																																																									template.Composite(lvl, 382, 294, CompositeOperator.Over);
																																																									template.Composite(lvl, 382, 374, CompositeOperator.Over);
																																																									template.Composite(lvl, 382, 454, CompositeOperator.Over);
																																																									// Writes to the fixed `output.png`. Every call
																																																									// overwrites the previous board, and callers attach
																																																									// this file right afterwards.
																																																									await template.WriteAsync("output.png");

																																																								}
																																																							}
																																																						}
																																																					}
																																																				}
																																																			}
																																																		}
																																																	}
																																																}
																																															}
																																														}
																																													}
																																												}
																																											}
																																										}
																																									}
																																								}
																																							}
																																						}
																																					}
																																				}
																																			}
																																		}
																																	}
																																}
																															}
																														}
																													}
																												}
																											}
																										}
																									}
																								}
																							}
																						}
																					}
																				}
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			}
		}
    }


    /// <summary>
    /// Renders a second end-of-war picture to `doggyoutput.png`. It places both flags and both
    /// point gains on `doggydog.png`, with the enemy flag drawn larger than ours.
    /// </summary>
    public async Task GenerateDoggyDogImage(Objects.War war){

    	Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
    	Alliance enemies = await Api.GetAlliance(war.Enemies);

    	Emblem eneemblem = enemies.Emblem.ToObject<Emblem>();
        Emblem allyemblem = alliance.Emblem.ToObject<Emblem>();

    	// Initialized again here, because this method can run on its own without
    	// `GenerateWarImage`.
    	MagickNET.Initialize();

    	NumberFormatInfo separator = new NumberFormatInfo() { NumberDecimalDigits = 0, NumberGroupSeparator = "," };

    	// Both totals use centred text, unlike the left and right alignment on the scoreboard.
    	// Otherwise the two settings are identical.
    	MagickReadSettings settingspointsally = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.Center,
		    FontPointsize    = 12,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.Cyan,
		    Height           = 50,
		    Width            = 150
		};

		MagickReadSettings settingspointsene = new MagickReadSettings()
		{
		    Font             = "nasalization-rg.otf",
		    TextGravity      = Gravity.Center,
		    FontPointsize    = 12,
		    BackgroundColor  = MagickColors.Transparent,
		    FillColor        = MagickColors.Cyan,
		    Height           = 50,
		    Width            = 150
		};

		// The template, two flags and two captions are disposed together after the write.
		using(MagickImage template = new MagickImage("doggydog.png")){

			using(MagickImage ally = new MagickImage($"{config["settings:cdn"]}/content/img/alliance_flag/AllianceLogos/flag_{allyemblem.Shape}_{allyemblem.Pattern}_{allyemblem.Icon}.png")){

				using(MagickImage ene = new MagickImage($"{config["settings:cdn"]}/content/img/alliance_flag/AllianceLogos/flag_{eneemblem.Shape}_{eneemblem.Pattern}_{eneemblem.Icon}.png")){
				
					using( MagickImage allypoints = new MagickImage("caption:"+ (alliance.WarPoints - war.AlliesStartPoints).ToString("N", separator), settingspointsally ) ){
						using( MagickImage enepoints = new MagickImage("caption:"+ (enemies.WarPoints - war.EnemiesStartPoints).ToString("N", separator), settingspointsene ) ){
							// Ours is scaled to 109 px and the enemy's to 225 px, so the enemy
							// flag dominates the picture.
							ally.Resize(109,109);
							ene.Resize(225,225);
							// Fixed template positions: our flag top-right with its total under
							// it, the enemy flag in the lower-left area with its total below.
							template.Composite(ally, 480, 0, CompositeOperator.Over);
							template.Composite(allypoints, 460, 95, CompositeOperator.Over);
							template.Composite(ene, 128, 136, CompositeOperator.Over);
							template.Composite(enepoints, 165, 358, CompositeOperator.Over);
							// Written to a fixed name, so the latest call wins. `EndWarMessage`
							// posts this file.
							await template.WriteAsync("doggyoutput.png");
						}
					}
				}
			}
		}
   	}


   	/// <summary>
   	/// Opens a war post in `channel` against the configured alliance's current opponent. It renders
   	/// a starting board, uploads it with a role ping, and returns the posted message.
   	/// </summary>
   	public async Task<IUserMessage> SendWarMessage(ITextChannel channel){

   		Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
   		Alliance enemies = await Api.GetAlliance(alliance.OpponentAllianceId);
   		// A war record is built in memory only, with id 0, the opponent's id, both alliances'
   		// current war points and the current time. Nothing is saved here.
   		Objects.War war = new Objects.War(0, alliance.OpponentAllianceId, "true", alliance.WarPoints, enemies.WarPoints, 0, 0, DateTime.Now, DateTime.Now);
   		// With "starting", every player's war points are zeroed, so the stored points lookup for
   		// id 0 has no effect on the picture.
   		await GenerateWarImage(war, "starting");

   		// The text pings the role whose id is `settings:roleid`, using Discord's `<@&id>` mention
   		// syntax.
   		var message = await channel.SendFileAsync(filePath: "output.png", text: "<@&"+config["settings:roleid"]+">");

   		return message;
   	}

   	/// <summary>
   	/// Refreshes an existing war post. The stored war is recovered by the message id, the board is
   	/// re-rendered, and the message's attachment is replaced.
   	/// </summary>
   	public async Task EditWarMessage(IUserMessage message){

   		// The war must already be stored under this message id, because its start points and start
   		// time drive every figure on the board.
   		Objects.War war = await SQL.WarInfo(message.Id);
   		Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
   		Alliance enemies = await Api.GetAlliance(alliance.OpponentAllianceId);
        Objects.WarPoints warPoints = await SQL.GetWarPoints(enemies.Id);

   		// "in progress" matches no case in `GenerateWarImage`, so this draws the running board
   		// with timer and no caption.
   		await GenerateWarImage(war, "in progress");

   		// Opens the freshly written `output.png` as an attachment. This must come after rendering,
   		// or the previous image would be sent.
   		var fileAttachment = new FileAttachment("output.png");
        Optional<IEnumerable<FileAttachment>> fileAttachments = new [] { fileAttachment };

		// Replaces the message's attachments with the new image and clears its text, which removes
		// the role mention from the post.
		await message.ModifyAsync(msg => 
        {
            msg.Attachments = fileAttachments;
            msg.Content = "";
        });

		// Disposed only after the edit completes, because the attachment's stream is read during
		// `ModifyAsync`.
		fileAttachment.Dispose();
   		
   	}

   	/// <summary>
   	/// Closes a war post. It decides the result from the point gains, re-renders the board with
   	/// that result, swaps it into the message, and posts the second end-of-war image in the same
   	/// channel.
   	/// </summary>
   	public async Task EndWarMessage(IUserMessage message){

   		Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
   		Objects.War war = await SQL.WarInfo(message.Id);
   		Alliance enemies = await Api.GetAlliance(war.Enemies);

        // Each side's score is its current war points minus the points recorded at war start.
        int AlliesWarPoints= alliance.WarPoints - war.AlliesStartPoints;
        int EnemiesWarPoints = enemies.WarPoints - war.EnemiesStartPoints;

        string status = "";
        // Strictly fewer points is a defeat. A tie counts as victory: 5000 against 5000 gives
        // "victory".
        if(AlliesWarPoints < EnemiesWarPoints){
            status = "defeat";
        } else {
            status = "victory";
        }

   		// Both files are written before any upload, so the edit and the follow-up post read
   		// finished images.
   		await GenerateWarImage(war, status);
        await GenerateDoggyDogImage(war);

   		var fileAttachment = new FileAttachment("output.png");
        Optional<IEnumerable<FileAttachment>> fileAttachments = new [] { fileAttachment };

		await message.ModifyAsync(msg => 
        {
            msg.Attachments = fileAttachments;
            msg.Content = "";
        });

   		// Posted as a new message rather than added to the edited war post.
   		await message.Channel.SendFileAsync(filePath: "doggyoutput.png");
		fileAttachment.Dispose();
   	}

    /// <summary>
    /// Posts a status embed for the named target list. For each listed alliance it shows green when
    /// free, orange with the shield end time when shielded, or red with the opponent id when at
    /// war. War starts and ends are recorded in `SQL` as they are seen.
    /// </summary>
    public async Task SendTargetListMessage(ITextChannel channel, string name){
        EmbedBuilder eb = new EmbedBuilder();
        // The list name must exist. Its `Id` keys every later target, war and shield lookup.
        Objects.TargetList list = await SQL.GetTargetList(name);

        eb.WithColor(Color.DarkMagenta);
        eb.WithTitle(list.Name);
        // The footer is the configured bot name followed by fixed credit text.
        eb.WithFooter(config["settings:botname"]+" by jordan.dev");
        eb.WithCurrentTimestamp();

        // Each target costs one API call, plus one or more SQL calls depending on its war state.
        List<Target> targets = await SQL.GetAlliancesFromList(list.Id);
        foreach(Target target in targets){
            string allianceId = target.Id;
            Alliance alliance = await Api.GetAlliance(allianceId);
            // `DateTime.MinValue` serves as the "no shield" marker that the checks below compare
            // against.
            DateTime endtime = DateTime.MinValue;
            // A registered war plus an empty opponent id means the war has ended since last seen.
            if (await SQL.IsWarRegistred(list.Id, allianceId)){
                if(alliance.OpponentAllianceId == ""){
                    // The war is ended first and the shield read afterwards, so the displayed
                    // state reflects the end just recorded.
                    await SQL.EndTargetWar(list.Id, allianceId);
                    endtime = await SQL.GetShield(list.Id, allianceId);
                    // `MinValue` means no shield is stored, so the alliance is shown as free.
                    if(endtime == DateTime.MinValue){
                        eb.AddField(alliance.Name ?? "", "🟢", inline : true);
                    } else {
                        eb.AddField(alliance.Name ?? "", $"🟠 {endtime}", inline : true);
                    }
                } else 
                    eb.AddField(alliance.Name ?? "", "🔴 ⚡️ " + (alliance.OpponentAllianceId), inline : true);
            } else {
                 // Unregistered but at war: the war is recorded now, so the next refresh takes the
                 // registered branch.
                 if(alliance.OpponentAllianceId != ""){
                    await SQL.RegisterTargetWar(list.Id, allianceId);
                            eb.AddField(alliance.Name ?? "", "🔴 ⚡️ " + (alliance.OpponentAllianceId), inline : true);
                        } else {
                            // Unregistered and not at war: only the shield decides between green
                            // and orange.
                            endtime = await SQL.GetShield(list.Id, allianceId);
                            if(endtime == DateTime.MinValue){
                                eb.AddField(alliance.Name ?? "", "🟢", inline : true);
                            } else {
                                eb.AddField(alliance.Name ?? "", $"🟠 {endtime}", inline : true);
                            }
                        }
            }
        }

        // The posted message's id is saved on the list, tying this message to the target list.
        IUserMessage message = await channel.SendMessageAsync(embed : eb.Build());
        await SQL.SetTargetListMessageId(list.Id, message.Id);
    }

    /// <summary>
    /// Rebuilds a target-list embed in place, with the same per-alliance logic as the send version
    /// plus two differences. An opponent change is re-registered, and shields are shown as relative
    /// Discord timestamps.
    /// </summary>
    public async Task EditTargetListMessage(IUserMessage message, string name){
        EmbedBuilder eb = new EmbedBuilder();
        Objects.TargetList list = await SQL.GetTargetList(name);

        eb.WithColor(Color.DarkMagenta);
        eb.WithTitle(list.Name);
        eb.WithFooter(config["settings:botname"]+" by jordan.dev");
        eb.WithCurrentTimestamp();

        List<Target> targets = await SQL.GetAlliancesFromList(list.Id);
        foreach(Target target in targets){
            string allianceId = target.Id;
            Alliance alliance = await Api.GetAlliance(allianceId);
            // The stored war for this list and alliance supplies the last-known opponent compared
            // below.
            Objects.War war = await SQL.GetWar(list.Id, allianceId);
            if(alliance.OpponentAllianceId != "") {
                // When the alliance is now fighting someone other than the stored opponent, the
                // old war is ended and a new one registered. The registered branch below then
                // shows the new opponent.
                if(alliance.OpponentAllianceId != war.Enemies){
                    await SQL.EndTargetWar(list.Id, allianceId);
                    await SQL.RegisterTargetWar(list.Id, allianceId);
                }
            }
            // From here the logic mirrors the send version: end wars that have finished, register
            // new ones, and pick green, orange or red.
            DateTime endtime = DateTime.MinValue;
            if (await SQL.IsWarRegistred(list.Id, allianceId)){
                if(alliance.OpponentAllianceId == ""){
                    await SQL.EndTargetWar(list.Id, allianceId);
                    endtime = await SQL.GetShield(list.Id, allianceId);
                    if(endtime == DateTime.MinValue){
                        eb.AddField(alliance.Name ?? "", "🟢", inline : true);
                    } else {
                        // Shown as a relative timestamp tag, which Discord displays as time
                        // remaining until the shield ends.
                        TimestampTag cd = TimestampTag.FromDateTime(endtime, TimestampTagStyles.Relative);
                        eb.AddField(alliance.Name ?? "", $"🟠 {cd}", inline : true);
                    }
                } else 
                    eb.AddField(alliance.Name ?? "", "🔴 ⚡️ " + (alliance.OpponentAllianceId), inline : true);
            } else {
                 if(alliance.OpponentAllianceId != ""){
                    await SQL.RegisterTargetWar(list.Id, allianceId);
                            eb.AddField(alliance.Name ?? "", "🔴 ⚡️ " + (alliance.OpponentAllianceId), inline : true);
                        } else {
                            endtime = await SQL.GetShield(list.Id, allianceId);
                            if(endtime == DateTime.MinValue){
                                eb.AddField(alliance.Name ?? "", "🟢", inline : true);
                            } else {
                                TimestampTag cd = TimestampTag.FromDateTime(endtime, TimestampTagStyles.Relative);
                                eb.AddField(alliance.Name ?? "", $"🟠 {cd}", inline : true);
                            }
                        }
            }
        }
        // Only the embed is replaced. Other content on the message is untouched.
        await message.ModifyAsync(msg => msg.Embed = eb.Build());
    }

    /// <summary>
    /// Posts a dashboard of the current opponent's members, ordered by level. Each member gets one
    /// field listing their main planet and any colonies with known coordinates, each marked free,
    /// down with a cooldown, or reserved. The total farmable stars go in the description.
    /// </summary>
    public async Task<IUserMessage> SendDashboard(ITextChannel channel){
        EmbedBuilder eb = new EmbedBuilder();

        Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
        // The opponent is whoever the configured alliance is fighting right now, so this needs an
        // active war.
        Alliance enemies = await Api.GetAlliance(alliance.OpponentAllianceId);

        // The page count shown in titles: 30 members gives 30 / 25 + 1 = 2, and 10 members gives
        // 1.
        int nb = enemies.Members.Length / 25  + 1;

        eb.WithColor(Color.DarkMagenta);
        eb.WithTitle($"{enemies.Name} - Dashboard [1/{nb}]");
        Emblem emblem = enemies.Emblem.ToObject<Emblem>();
        // The thumbnail uses a fixed flag host rather than `settings:cdn`. Its file name is built
        // from the emblem like the war image.
        eb.WithThumbnailUrl($"https://cdn.galaxylifegame.net/content/img/alliance_flag/AllianceLogos/flag_{emblem.Shape}_{emblem.Pattern}_{emblem.Icon}.png");
        eb.WithFooter(config["settings:botname"]+" by jordan.dev");
        eb.WithCurrentTimestamp();

        // A second embed with identical styling receives any members beyond the first 25.
        EmbedBuilder eb2 = new EmbedBuilder();

        eb2.WithColor(Color.DarkMagenta);
        eb2.WithTitle($"{enemies.Name} - Dashboard [2/{nb}]");
        emblem = enemies.Emblem.ToObject<Emblem>();
        eb2.WithThumbnailUrl($"https://cdn.galaxylifegame.net/content/img/alliance_flag/AllianceLogos/flag_{emblem.Shape}_{emblem.Pattern}_{emblem.Icon}.png");
        eb2.WithFooter(config["settings:botname"]+" by jordan.dev");
        eb2.WithCurrentTimestamp();

        List<Coords> coords = new List<Coords>();

        List<AllianceUser> members = new List<AllianceUser>();

        // Members are converted from JSON only to read their level and id.
        foreach(JObject membre in enemies.Members){

            AllianceUser user = membre.ToObject<AllianceUser>();

            members.Add(user);
        }

        // Ascending by level then reversed gives highest level first. Equal levels come out in
        // reverse of their original order.
        var memberslist = members.OrderBy(membre => membre.Level).Reverse();

        // Coordinates are read from `SQL` in the sorted order, and this list's order is the field
        // order in the embed.
        foreach(AllianceUser member in memberslist){
            Coords usercoords = await SQL.UserCoords(member.Id);
            coords.Add(usercoords);
        }

        int count = 0;
        int farmable = 0;
        // Farmable stars per main planet by HQ level: index `HQLevel` − 1, so SB1 gives 100 and
        // SB9 gives 2500. HQ levels outside 1–9 index out of range.
        int[] points = {100,200,300,400,600,1000,1500,2000,2500};

        // Each coordinate row becomes one embed field. The user is fetched again to get their
        // planets' HQ levels.
        foreach(Coords coord in coords){
            string fieldname = "";
            string fielddesc = "";
            int field = 1;
            string emoji = "";
            string cooldown = "";
            User user = await Api.GetUserWithId(coord.UserId);
            // Planet 0 is the main base, and indices 1 to 11 are matched to stored colony
            // coordinates `C1` to `C11`.
            for(int i=0;i<user.Planets.Length;i++){
                Planet planet = user.Planets[i].ToObject<Planet>();

                // A down planet shows ❌ and a relative timestamp for its cooldown end.
                if(await SQL.IsDown((int)user.Id, i)){
                    emoji = "❌";
                    TimestampTag cd = TimestampTag.FromDateTime(await SQL.GetCooldown((int)user.Id, i), TimestampTagStyles.Relative);
                    cooldown = $" | {cd}";
                } else {
                    emoji = "🟢";
                    cooldown = "";
                }
                // Checked after the down test so a reservation overrides it. A reserved planet
                // shows 🟠 with no cooldown even when it is also down.
                if(await SQL.IsReserved(user.Id, i)){
                    emoji = "🟠";
                    cooldown = "";
                }
                // Only index 0 always writes a line. Colonies appear only when their stored
                // coordinate is non-empty, so unknown colonies are skipped.
                switch(i){

                    case 0:
                        fieldname = user.Name ?? "";
                        // Only main planets count toward farmable. For example, mains at SB5 and
                        // SB7 add 600 + 1500 = 2100.
                        farmable +=  points[planet.HQLevel - 1];
                        // Without a stored main coordinate the line still shows the status and HQ
                        // level, just with no location.
                        if(coord.Main == ""){ 
                            fielddesc += emoji  + $" Main SB{planet.HQLevel}" + cooldown;
                        } else { 
                            fielddesc += emoji  + $" Main SB{planet.HQLevel} {coord.Main}" + cooldown;
                        }
                        break;
                    case 1:
                        // Colony lines start on a new line and are numbered by planet index, for
                        // example "🟢 1. SB4 <coords>".
                        if(coord.C1 != ""){ 
                            fielddesc += "\n" + emoji  + $" {i}. SB{planet.HQLevel} {coord.C1}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 2:
                        if(coord.C2 != ""){ 
                            fielddesc += "\n" + emoji  + $" {i}. SB{planet.HQLevel} {coord.C2}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 3:
                        if(coord.C3 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C3}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 4:
                        if(coord.C4 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C4}" + cooldown;
                            field += 1;

                        }
                        break;
                    case 5:
                        if(coord.C5 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C5}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 6:
                        if(coord.C6 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C6}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 7:
                        if(coord.C7 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C7}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 8:
                        if(coord.C8 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C8}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 9:
                        if(coord.C9 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C9}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 10:
                        if(coord.C10 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C10}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 11:
                        if(coord.C11 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C11}" + cooldown;
                            field += 1;
                        }
                        break;
                }
            }
            // The first 25 members go into the first embed and the rest into the second.
            if(count < 25) {
                eb.AddField(fieldname, fielddesc, inline : false);
            } else {
                eb2.AddField(fieldname, fielddesc, inline : false);
            }
            count += 1;
        }
        // `N0` groups thousands, so 12500 prints as "12,500⭐️".
        eb.WithDescription($"Farmable : {farmable:N0}⭐️");

        // The second embed is sent only once 25 or more members have been placed. Discord's
        // `embeds` parameter carries both in one message.
        var embeded = count < 25 ? new [] { eb.Build() } : new [] { eb.Build(), eb2.Build() }; 
        IUserMessage message = await channel.SendMessageAsync(embeds : embeded);
        return message;
    }

    /// <summary>
    /// Rebuilds the dashboard in place. Unlike `SendDashboard`, the opponent comes from the war
    /// stored for this message, so the dashboard keeps showing that alliance even after the
    /// opponent changes. The description also adds the stored respawn time.
    /// </summary>
    public async Task EditDashboard(IUserMessage message){
        EmbedBuilder eb = new EmbedBuilder();

        Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
        // Uses the message-id overload of `GetWar`. A war must be stored against this dashboard
        // message.
        Objects.War war = await SQL.GetWar(message.Id);
        Alliance enemies = await Api.GetAlliance(war.Enemies);

        // The rest of the build mirrors `SendDashboard` field for field. A change to either layout
        // has to be made in both.
        int nb = enemies.Members.Length / 25  + 1;

        eb.WithColor(Color.DarkMagenta);
        eb.WithTitle($"{enemies.Name} - Dashboard [1/{nb}]");
        Emblem emblem = enemies.Emblem.ToObject<Emblem>();
        eb.WithThumbnailUrl($"https://cdn.galaxylifegame.net/content/img/alliance_flag/AllianceLogos/flag_{emblem.Shape}_{emblem.Pattern}_{emblem.Icon}.png");
        eb.WithFooter(config["settings:botname"]+" by jordan.dev");
        eb.WithCurrentTimestamp();

        EmbedBuilder eb2 = new EmbedBuilder();

        eb2.WithColor(Color.DarkMagenta);
        eb2.WithTitle($"{enemies.Name} - Dashboard [2/{nb}]");
        emblem = enemies.Emblem.ToObject<Emblem>();
        eb2.WithThumbnailUrl($"https://cdn.galaxylifegame.net/content/img/alliance_flag/AllianceLogos/flag_{emblem.Shape}_{emblem.Pattern}_{emblem.Icon}.png");
        eb2.WithFooter(config["settings:botname"]+" by jordan.dev");
        eb2.WithCurrentTimestamp();

        List<Coords> coords = new List<Coords>();

        List<AllianceUser> members = new List<AllianceUser>();

        foreach(JObject membre in enemies.Members){

            AllianceUser user = membre.ToObject<AllianceUser>();

            members.Add(user);
        }

        var memberslist = members.OrderBy(membre => membre.Level).Reverse();

        foreach(AllianceUser member in memberslist){
            Coords usercoords = await SQL.UserCoords(member.Id);
            coords.Add(usercoords);
        }

        int count = 0;
        int farmable = 0;
        int[] points = {100,200,300,400,600,1000,1500,2000,2500};

        foreach(Coords coord in coords){
            string fieldname = "";
            string fielddesc = "";
            int field = 1;
            string emoji = "";
            string cooldown = "";
            User user = await Api.GetUserWithId(coord.UserId);
            for(int i=0;i<user.Planets.Length;i++){
                Planet planet = user.Planets[i].ToObject<Planet>();

                if(await SQL.IsDown((int)user.Id, i)){
                    emoji = "❌";
                    TimestampTag cd = TimestampTag.FromDateTime(await SQL.GetCooldown((int)user.Id, i), TimestampTagStyles.Relative);
                    cooldown = $" | {cd}";
                } else {
                    emoji = "🟢";
                    cooldown = "";
                }
                if(await SQL.IsReserved(user.Id, i)){
                    emoji = "🟠";
                    cooldown = "";
                }

                switch(i){

                    case 0:
                        fieldname = user.Name ?? "";
                        farmable +=  points[planet.HQLevel - 1];
                        if(coord.Main == ""){ 
                            fielddesc += emoji  + $" Main SB{planet.HQLevel}" + cooldown;
                        } else { 
                            fielddesc += emoji  + $" Main SB{planet.HQLevel} {coord.Main}" + cooldown;
                        }
                        break;
                    case 1:
                        if(coord.C1 != ""){ 
                            fielddesc += "\n" + emoji  + $" {i}. SB{planet.HQLevel} {coord.C1}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 2:
                        if(coord.C2 != ""){ 
                            fielddesc += "\n" + emoji  + $" {i}. SB{planet.HQLevel} {coord.C2}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 3:
                        if(coord.C3 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C3}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 4:
                        if(coord.C4 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C4}" + cooldown;
                            field += 1;

                        }
                        break;
                    case 5:
                        if(coord.C5 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C5}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 6:
                        if(coord.C6 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C6}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 7:
                        if(coord.C7 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C7}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 8:
                        if(coord.C8 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C8}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 9:
                        if(coord.C9 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C9}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 10:
                        if(coord.C10 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C10}" + cooldown;
                            field += 1;
                        }
                        break;
                    case 11:
                        if(coord.C11 != ""){ 
                            fielddesc += "\n" + emoji + $" {i}. SB{planet.HQLevel} {coord.C11}" + cooldown;
                            field += 1;
                        }
                    break;
                }
            }
            if(count < 25) {
                eb.AddField(fieldname, fielddesc, inline : false);
            } else {
                eb2.AddField(fieldname, fielddesc, inline : false);
            }
            count += 1;
        }
        // The respawn hours are read from `SQL` and are not computed here. The value `RegenTime`
        // returns has to be stored elsewhere before it shows up.
        eb.WithDescription($"Farmable : {farmable:N0}⭐️ \nRespawn Time : {await SQL.GetRegenTime()}h ⌛️");

        var embeded = count < 25 ? new [] { eb.Build() } : new [] { eb.Build(), eb2.Build() }; 

        // Replaces the whole embed list, so a second page disappears if the member count drops
        // below 25.
        await message.ModifyAsync(msg => 
        {
            msg.Embeds = embeded;
        });
    }

    /// <summary>
    /// Estimates the respawn time in hours. Each side's main-planet stars are reduced to a size
    /// bucket, and the result is 3 hours unless the enemy's bucket is larger, in which case it
    /// grows with the gap relative to our size.
    /// </summary>
    public async Task<int> RegenTime(){

        Alliance alliance = await Api.GetAlliance(config["settings:allianceid"]);
        Alliance enemies = await Api.GetAlliance(alliance.OpponentAllianceId);

        double CaseUs = 0.0;
        double CaseEnemy = 0.0;
        int[] points = {100,200,300,400,600,1000,1500,2000,2500};

        List<AllianceUser> MembersUs = new List<AllianceUser>();
        List<AllianceUser> MembersEnemy = new List<AllianceUser>();

        // Both member lists are converted only to obtain ids for the per-user lookups below.
        foreach(JObject membre in alliance.Members){
            AllianceUser user = membre.ToObject<AllianceUser>();
            MembersUs.Add(user);
        }

        foreach(JObject membre in enemies.Members){
            AllianceUser user = membre.ToObject<AllianceUser>();
            MembersEnemy.Add(user);
        }

        List<Coords> CoordsUs = new List<Coords>();
        List<Coords> CoordsEnemy = new List<Coords>();

        // One API call per member reads the main planet (index 0) and adds its star value from the
        // table.
        foreach(AllianceUser member in MembersUs){
             User user = await Api.GetUserWithId(member.Id);
             Planet main = user.Planets[0].ToObject<Planet>();
             CaseUs += points[main.HQLevel - 1];
        }

        foreach(AllianceUser member in MembersEnemy){
             User user = await Api.GetUserWithId(member.Id);
             Planet main = user.Planets[0].ToObject<Planet>();
             CaseEnemy += points[main.HQLevel - 1];
        }

        // Buckets of 2540 stars, starting at 1. For example, 5000 stars gives floor(1.97) + 1 = 2,
        // and 12000 gives floor(4.72) + 1 = 5.
        CaseUs = Math.Floor(CaseUs / 2540) + 1;
        CaseEnemy = Math.Floor(CaseEnemy / 2540) + 1;

        // With buckets 2 (us) and 5 (enemy): 3 + |3 × 3| / 2 = 7.5. `Math.Round` uses banker's
        // rounding, so that becomes 8.
        double regen = Math.Round(3 + Math.Abs((CaseEnemy - CaseUs) * 3) / CaseUs);

        int regenTime = Convert.ToInt32(regen);

        // When our bucket is at least the enemy's, the formula is ignored and 3 hours is returned.
        if(CaseUs >= CaseEnemy){
            return 3;
        }
        else
            return regenTime;
    }

    /// <summary>
    /// Returns a signed bar value: positive when the first score leads, negative when the second
    /// leads, and 0 on a tie. Before 15 hours it is a damped share of the combined score. From 15
    /// hours on it is a lead ratio whose divisor shrinks toward the 72-hour mark.
    /// </summary>
    public async Task<int> CalculateKnockoutBar(long attackerWarScore, long defenderWarScore, int warDurationInHours)
    {
        
        // Equal scores fall through both comparisons and keep 0, giving an even bar.
        int barValue = 0;
        // Early phase: the lead share uses 2000 added to the total and a 0.35 factor. For example,
        // 3000 against 1000 gives 100 × 3000 / 6000 × 0.35 = 17.5, rounded up to 18.
        if (warDurationInHours < 15)
        {
            if (attackerWarScore > defenderWarScore)
                barValue = (int)Math.Ceiling(100 * ((double)attackerWarScore / (attackerWarScore + defenderWarScore + 2000)) * 0.35);
            else if (defenderWarScore > attackerWarScore)
                barValue = -(int)Math.Ceiling(100 * ((double)defenderWarScore / (attackerWarScore + defenderWarScore + 2000)) * 0.35);
        }
        else
        {
            // Late phase: the lead ratio is divided by (1 + advance). At 72 hours, advance is 1,
            // so 3000 against 1000 gives 3000 / (1000 × 2) × 100 = 150, which the caller pins to
            // 101. At 15 hours the same scores give about 17.
            if (attackerWarScore > defenderWarScore)
                barValue = (int)Math.Ceiling((double)attackerWarScore / (defenderWarScore * (1 + CalculateAdvance(warDurationInHours))) * 100);
            else if (defenderWarScore > attackerWarScore)
                barValue = -(int)Math.Ceiling((double)defenderWarScore / (attackerWarScore * (1 + CalculateAdvance(warDurationInHours))) * 100);
        }
        // No await occurs, so the task completes synchronously with this value.
        return barValue;
        
    }

    /// <summary>
    /// A divisor that falls as the war goes on. At 15 hours it is 6 × 57 / (5 × 56) × 13 + 1 ≈
    /// 16.88, and at 72 hours the first term is 0, leaving 1. It is called only for durations of at
    /// least 15 hours.
    /// </summary>
    private static double CalculateAdvance(int warDurationInHours) => ((6.0 * (72 - warDurationInHours)) / ((5 + warDurationInHours - 15) * 56) * 13) + 1;
	
}


}
