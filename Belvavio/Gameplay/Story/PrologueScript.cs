/*
 * Supplies every prologue line as a Thai and an English version passed together to Loc.T, grouped
 * by scene: string arrays for unnamed narration and lists of Beat for spoken dialogue, where each
 * Beat carries a flag for whether the guardian or the player is talking. The male flag changes
 * only the Thai halves. It does so through the pronoun from Me and the polite particle from Pol,
 * which are spliced into the player's Thai lines, while the English translations stay the same for
 * either value. Every member is evaluated on access, so each read or call builds fresh strings and
 * a fresh array or list.
 */
using System.Collections.Generic;

namespace Belvavio.Gameplay.Story
{
    /// <summary>Весь текст пролога в одном месте, и всё на два языка.
    /// Местоимение и вежливая частица игрока зависят от пола персонажа.</summary>
    public static class PrologueScript
    {
        /// <summary>
        /// Expression-bodied, so Loc.T runs again on every read instead of once; ChooseLine,
        /// ChooseHint, HatchLine and Goal behave the same way.
        /// </summary>
        public static string Guardian => Loc.T("ผู้พิทักษ์แห่งแสง", "Guardian of Light");

        /// <summary>
        /// Returns a raw Thai word that is not passed through Loc.T. It is only inserted into the
        /// Thai halves of player lines, so the English text is identical for true and false.
        /// </summary>
        public static string Me(bool male) => male ? "ผม" : "ฉัน";

        /// <summary>
        /// The particle is placed at the end of the player's Thai sentences, after the question in
        /// Meeting and after the promise in the last beat of After.
        /// </summary>
        public static string Pol(bool male) => male ? "ครับ" : "ค่ะ";

        /// <summary>1. Мир до: последний вечер в прежнем мире и зов</summary>
        public static string[] OldWorld(bool male)
        {
            // Computed once and reused by both Thai lines that refer to the player. The narration
            // is in first person, so the pronoun has to match the chosen gender.
            string me = Me(male);
            // Five lines, returned as a new array on every call, so a caller can keep or change it
            // without affecting later calls.
            return new[]
            {
                Loc.T("เสียงรถไฟขบวนสุดท้ายแล่นผ่านไปกลางดึก... แสงนีออนสะท้อนบนถนนเปียกฝน",
                    "The last train of the night rumbles past... neon light shimmers on the rain-soaked street."),
                Loc.T($"{me}เป็นแค่คนธรรมดา ที่เดินกลับบ้านหลังเลิกงานเหมือนทุก ๆ วัน",
                    "I'm just an ordinary person, walking home after work like any other day."),
                Loc.T($"แต่คืนนี้ มีเสียงหนึ่งเรียกชื่อ{me}อยู่ไกลแสนไกล... เสียงที่อ่อนโยน และเศร้าสร้อย",
                    "But tonight, a voice calls my name from somewhere far, far away... a voice gentle, and full of sorrow."),
                Loc.T("\"ได้โปรด... ช่วยเราด้วย\"",
                    "\"Please... help us.\""),
                Loc.T("แสงสีทองสว่างวาบขึ้นใต้เท้า แล้วทุกอย่างก็กลายเป็นสีขาวโพลน...",
                    "Golden light flares beneath my feet, and then everything dissolves into blinding white...")
            };
        }

        /// <summary>Пробуждение в лесу</summary>
        public static string[] Waking(bool male)
        {
            // Three lines of waking thought, again returned as a new array on each call.
            return new[]
            {
                Loc.T("...อืม...? พื้นหญ้า...?",
                    "...Mm...? Grass...?"),
                Loc.T("ลมเย็น ๆ กลิ่นดินกับใบไม้... นี่ไม่ใช่ถนนในเมืองแน่ ๆ",
                    "A cool breeze, the scent of earth and leaves... This is definitely not a city street."),
                Loc.T("ต้นไม้นั่น... ใหญ่จนเงยหน้าไม่สุดเลย... ที่นี่มัน... ที่ไหนกันแน่",
                    "That tree... it's so tall I can't even see the top... Where... where am I?")
            };
        }

        /// <summary>2. Встреча с хранителем: приветствие, рассказ, яйца</summary>
        public static List<Beat> Meeting(bool male)
        {
            // Fetched once for the two player beats below, the second and the sixth.
            string me = Me(male);
            // Appears only at the end of the two player beats' Thai text.
            string polite = Pol(male);
            // Eight beats in speaking order, with the flag true for the guardian and false for the
            // player. The last beat introduces the five eggs, which leads into ChooseLine.
            return new List<Beat>
            {
                new Beat(true, Loc.T("ในที่สุด... เจ้าก็ตื่นแล้ว ผู้ถูกเลือกจากต่างโลก",
                    "At last... you have awoken, chosen one from another world.")),
                new Beat(false, Loc.T($"ใครน่ะ...! เสียงที่เรียก{me}ในความฝัน คือคุณเหรอ{polite}",
                    "Who's there...?! The voice that called me in my dream... was that you?")),
                new Beat(true, Loc.T("ใช่แล้ว ข้าคือผู้พิทักษ์แห่งแสง ผู้เฝ้าดูแลต้นไม้โลกแห่งเวลดารา ที่นี่คือเวลดารา แผ่นดินที่สรรพชีวิตผูกพันกันด้วยสายใยแห่ง ‘พันธะ’",
                    "It was. I am the Guardian of Light, keeper of the World Tree of Belvavio. This is Belvavio, a land where every living thing is joined by the threads of the ‘Bond’.")),
                new Beat(true, Loc.T("แต่ไม่นานมานี้ รอยแยกระหว่างมิติได้เปิดออก เหล่ามอนสเตอร์จากต่างมิติหลั่งไหลเข้ามาทำลายผืนป่า และกำลังคืบคลานไปยังเมืองหลวง",
                    "But not long ago, a rift between worlds tore open. Monsters from beyond poured through to ravage the forest, and now they creep toward the Capital.")),
                new Beat(true, Loc.T("พลังของข้าใกล้หมดลงแล้ว ข้าจึงใช้พลังสุดท้ายของต้นไม้โลก เรียกเจ้าข้ามมาจากโลกของเจ้า โลกที่ไม่มีเวทมนตร์ แต่มีหัวใจที่ผูกพันกับผู้อื่นได้เสมอ",
                    "My strength is nearly spent. So with the last of the World Tree's power, I called you here from your own world: a world without magic, yet one whose hearts can always bond with others.")),
                new Beat(false, Loc.T($"โลกต่างมิติ...? {me}เป็นแค่คนธรรมดานะ{polite} จะไปสู้กับมอนสเตอร์ได้ยังไง",
                    "Another world...? But I'm just an ordinary person. How am I supposed to fight monsters?")),
                new Beat(true, Loc.T("เจ้าไม่ต้องสู้เพียงลำพัง เทมเมอร์ไม่ได้ใช้คมดาบ แต่ใช้ ‘พันธะ’ เคียงข้างคู่หูที่เชื่อใจกัน",
                    "You need not fight alone. A Tamer wields no blade, only the ‘Bond’, standing side by side with a partner they trust.")),
                new Beat(true, Loc.T("จงดูสิ... ไข่ห้าฟองนี้คือความหวังสุดท้ายที่ต้นไม้โลกเก็บรักษาไว้ ไฟ น้ำ ลม ดิน และพืช",
                    "Behold... these five eggs are the last hope the World Tree has kept safe: fire, water, wind, earth, and plant."))
            };
        }

        /// <summary>Реплика хранителя перед выбором яйца</summary>
        public static string ChooseLine =>
            Loc.T("เลือกมาหนึ่งฟอง ฟองที่หัวใจเจ้าเรียกหา มันจะฟักเป็นคู่หูคนแรก และเป็นพลังที่ช่วยกอบกู้โลกใบนี้",
                "Choose one, the one your heart calls out to. It will hatch into your first partner, and become the strength that saves this world.");

        /// <summary>Подсказка на экран выбора</summary>
        public static string ChooseHint =>
            Loc.T("แตะป้ายชื่อเหนือไข่เพื่อดูรายละเอียด",
                "Tap the name tag above an egg to see its details");

        /// <summary>Реплика хранителя после того, как игрок сделал выбор</summary>
        public static string HatchLine =>
            Loc.T("ดีมาก... ปล่อยให้พันธะนำทาง วางใจในตัวมันเถิด",
                "Well chosen... Let the Bond guide you. Place your trust in it.");

        /// <summary>После вылупления: знакомство с партнёром и путь дальше</summary>
        public static List<Beat> After(bool male, string partner)
        {
            // Unlike partner, me and polite appear only in the Thai text.
            string me = Me(male);
            // Used once, at the close of the player's final Thai line.
            string polite = Pol(male);
            // Four beats: the player greets the partner, the guardian speaks twice, and the player
            // closes. partner is interpolated into both languages, and a null partner interpolates
            // as an empty string.
            return new List<Beat>
            {
                new Beat(false, Loc.T($"มันมีชีวิตจริง ๆ ด้วย! ยินดีที่ได้รู้จักนะ {partner}",
                    $"It's really alive! Nice to meet you, {partner}.")),
                new Beat(true, Loc.T("พันธะแรกเกิดขึ้นแล้ว จากนี้ไป ทางสู่เมืองหลวงอยู่ที่ประตูวาร์ปทางใต้ของป่า ที่นั่นมีผู้คนที่ต้องการความช่วยเหลือ และคู่หูอีกมากมายรอเจ้าอยู่",
                    "Your first Bond is forged. From here, the road to the Capital lies through the warp gate south of the forest. People in need of help, and many more partners, await you there.")),
                new Beat(true, Loc.T("จงเติบโตไปพร้อมกับคู่หู แล้วปิดรอยแยกนั้นเสีย ข้าจะเฝ้ามองเจ้าอยู่ ณ ต้นไม้โลก เทมเมอร์ผู้ถูกเลือก",
                    "Grow alongside your partner, and seal that rift. I shall watch over you from the World Tree, chosen Tamer.")),
                new Beat(false, Loc.T($"{me}จะลองดู{polite}... ไม่สิ ไปด้วยกันนะ {partner}!",
                    $"I'll give it a try... No, let's do this together, {partner}!"))
            };
        }

        /// <summary>Первая цель после пролога</summary>
        public static string Goal =>
            Loc.T("เป้าหมาย: ไปที่ประตูวาร์ปทางใต้ของป่า เพื่อเดินทางสู่เมืองหลวง",
                "Goal: Reach the warp gate south of the forest to travel to the Capital");

        /// <summary>Одна реплика: guardian = говорит хранитель, иначе игрок</summary>
        public struct Beat
        {
            /// <summary>
            /// true when the guardian speaks; false means the player speaks.
            /// </summary>
            public bool guardian;
            /// <summary>
            /// Already resolved by Loc.T when the Beat is built. The stored string therefore stays
            /// as it was, even if the language changes later.
            /// </summary>
            public string text;
            /// <summary>
            /// Beat is a struct, so reading an entry out of a List&lt;Beat&gt; yields a copy, and
            /// assigning a field on that copy leaves the list entry unchanged.
            /// </summary>
            public Beat(bool guardian, string text) { this.guardian = guardian; this.text = text; }
        }
    }
}
