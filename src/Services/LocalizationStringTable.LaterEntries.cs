/*
 * Holds 374 parameterless static string accessors for slots 376 through 749, one consecutive slot
 * each. Each accessor returns the entry at its slot in arh, and calls ari only when that entry is
 * null. Every call passes ari its own slot number and two more integers. Across the whole file,
 * each call's second integer equals the previous call's second integer plus its third, so the
 * calls cover one unbroken run from 9607 to 19671. Names come in upper/lower-case pairs on
 * adjacent slots, with the upper-case name on the even slot. The accessors keep no state of their
 * own; all they share is arh and ari.
 */
namespace BelbeRex.Services {
    using System;
    
    internal partial class LocalizationStringTable {

        /// <summary>
        /// Public members of an internal class, so these accessors can only be reached from inside
        /// the assembly. dG opens the run at slot 376 with 9607 and 9, and the next call begins at
        /// 9607 + 9 = 9616. Changing one third argument without moving every later second argument
        /// would leave a gap or an overlap in the chain.
        /// </summary>
        public static string dG() {
            // The ?? operator reads arh[376] first and returns it unless it is null; only a null
            // entry reaches ari. ari's first argument repeats the slot number, and every accessor
            // in this file keeps the two equal. If ari itself returns null, so does dG.
            return arh[376] ?? ari(376, 9607, 9);
        }

        public static string dg() {
            // dg is the odd partner of dG, on slot 377. Its call starts at 9616, where dG's range
            // ends, and spans 6 to reach 9622, where dH begins.
            return arh[377] ?? ari(377, 9616, 6);
        }

        public static string dH() {
            // The accessor writes nothing itself. As long as arh[378] reads null, every call to dH
            // calls ari(378, 9622, 12) again.
            return arh[378] ?? ari(378, 9622, 12);
        }

        public static string dh() {
            return arh[379] ?? ari(379, 9634, 8);
        }

        public static string dI() {
            return arh[380] ?? ari(380, 9642, 6);
        }

        public static string di() {
            return arh[381] ?? ari(381, 9648, 15);
        }

        public static string dJ() {
            return arh[382] ?? ari(382, 9663, 14);
        }

        public static string dj() {
            return arh[383] ?? ari(383, 9677, 12);
        }

        public static string dK() {
            return arh[384] ?? ari(384, 9689, 15);
        }

        public static string dk() {
            // A third argument of 52 at slot 385, the widest so far. It runs from 9704 to 9756,
            // which is exactly where dL starts with 42 more, reaching 9798.
            return arh[385] ?? ari(385, 9704, 52);
        }

        public static string dL() {
            return arh[386] ?? ari(386, 9756, 42);
        }

        public static string dl() {
            return arh[387] ?? ari(387, 9798, 10);
        }

        public static string dM() {
            return arh[388] ?? ari(388, 9808, 6);
        }

        public static string dm() {
            return arh[389] ?? ari(389, 9814, 6);
        }

        public static string dN() {
            return arh[390] ?? ari(390, 9820, 10);
        }

        public static string dn() {
            return arh[391] ?? ari(391, 9830, 6);
        }

        public static string dO() {
            return arh[392] ?? ari(392, 9836, 6);
        }

        public static string @do() {
            return arh[393] ?? ari(393, 9842, 8);
        }

        public static string dP() {
            return arh[394] ?? ari(394, 9850, 8);
        }

        public static string dp() {
            return arh[395] ?? ari(395, 9858, 6);
        }

        public static string dQ() {
            return arh[396] ?? ari(396, 9864, 11);
        }

        public static string dq() {
            return arh[397] ?? ari(397, 9875, 9);
        }

        public static string dR() {
            return arh[398] ?? ari(398, 9884, 9);
        }

        public static string dr() {
            return arh[399] ?? ari(399, 9893, 9);
        }

        public static string dS() {
            // Slot 400 spans 29, from 9902 to 9931. The next five slots pass 24, 21, 18, 20 and
            // 20, so their starts run 9931, 9955, 9976, 9994 and 10014, and the last ends at
            // 10034.
            return arh[400] ?? ari(400, 9902, 29);
        }

        public static string ds() {
            return arh[401] ?? ari(401, 9931, 24);
        }

        public static string dT() {
            return arh[402] ?? ari(402, 9955, 21);
        }

        public static string dt() {
            return arh[403] ?? ari(403, 9976, 18);
        }

        public static string dU() {
            return arh[404] ?? ari(404, 9994, 20);
        }

        public static string du() {
            return arh[405] ?? ari(405, 10014, 20);
        }

        public static string dV() {
            // Slot 406 spans 104, from 10034 to 10138. dv continues at 10138 with 94, ending at
            // 10232, where dW starts.
            return arh[406] ?? ari(406, 10034, 104);
        }

        public static string dv() {
            return arh[407] ?? ari(407, 10138, 94);
        }

        public static string dW() {
            return arh[408] ?? ari(408, 10232, 9);
        }

        public static string dw() {
            return arh[409] ?? ari(409, 10241, 9);
        }

        public static string dX() {
            return arh[410] ?? ari(410, 10250, 15);
        }

        public static string dx() {
            return arh[411] ?? ari(411, 10265, 9);
        }

        public static string dY() {
            return arh[412] ?? ari(412, 10274, 9);
        }

        public static string dy() {
            return arh[413] ?? ari(413, 10283, 10);
        }

        public static string dZ() {
            return arh[414] ?? ari(414, 10293, 6);
        }

        public static string dz() {
            return arh[415] ?? ari(415, 10299, 12);
        }

        /// <summary>
        /// EA begins the E-prefixed pairs on slot 416, an even slot like every upper-case name
        /// here. Its start of 10311 is dz's 10299 + 12.
        /// </summary>
        public static string EA() {
            return arh[416] ?? ari(416, 10311, 16);
        }

        public static string Ea() {
            return arh[417] ?? ari(417, 10327, 20);
        }

        public static string EB() {
            return arh[418] ?? ari(418, 10347, 15);
        }

        public static string Eb() {
            return arh[419] ?? ari(419, 10362, 17);
        }

        public static string EC() {
            // Slot 420 spans 36, from 10379 to 10415. Ec follows with 27, reaching 10442.
            return arh[420] ?? ari(420, 10379, 36);
        }

        public static string Ec() {
            return arh[421] ?? ari(421, 10415, 27);
        }

        public static string ED() {
            return arh[422] ?? ari(422, 10442, 16);
        }

        public static string Ed() {
            return arh[423] ?? ari(423, 10458, 43);
        }

        public static string EE() {
            // Slot 424 spans 54, from 10501 to 10555. The slot before it spans 43, from 10458,
            // which is why this call starts at 10501.
            return arh[424] ?? ari(424, 10501, 54);
        }

        public static string Ee() {
            return arh[425] ?? ari(425, 10555, 16);
        }

        public static string EF() {
            return arh[426] ?? ari(426, 10571, 21);
        }

        public static string Ef() {
            return arh[427] ?? ari(427, 10592, 15);
        }

        public static string EG() {
            return arh[428] ?? ari(428, 10607, 16);
        }

        public static string Eg() {
            return arh[429] ?? ari(429, 10623, 23);
        }

        public static string EH() {
            return arh[430] ?? ari(430, 10646, 18);
        }

        public static string Eh() {
            return arh[431] ?? ari(431, 10664, 20);
        }

        public static string EI() {
            return arh[432] ?? ari(432, 10684, 12);
        }

        public static string Ei() {
            return arh[433] ?? ari(433, 10696, 21);
        }

        public static string EJ() {
            return arh[434] ?? ari(434, 10717, 21);
        }

        public static string Ej() {
            return arh[435] ?? ari(435, 10738, 19);
        }

        public static string EK() {
            return arh[436] ?? ari(436, 10757, 18);
        }

        public static string Ek() {
            return arh[437] ?? ari(437, 10775, 16);
        }

        public static string EL() {
            // EL and El both pass 51, so slots 438 and 439 take equal back-to-back ranges: 10791
            // to 10842 and 10842 to 10893.
            return arh[438] ?? ari(438, 10791, 51);
        }

        public static string El() {
            return arh[439] ?? ari(439, 10842, 51);
        }

        public static string EM() {
            return arh[440] ?? ari(440, 10893, 7);
        }

        public static string Em() {
            return arh[441] ?? ari(441, 10900, 13);
        }

        public static string EN() {
            return arh[442] ?? ari(442, 10913, 6);
        }

        public static string En() {
            return arh[443] ?? ari(443, 10919, 13);
        }

        public static string EO() {
            // Slot 444 passes 1, the smallest third argument in this file, covering only 10932 to
            // 10933. Eo then continues from 10933 with 3.
            return arh[444] ?? ari(444, 10932, 1);
        }

        public static string Eo() {
            return arh[445] ?? ari(445, 10933, 3);
        }

        public static string EP() {
            return arh[446] ?? ari(446, 10936, 17);
        }

        public static string Ep() {
            // Slot 447 also spans 1 (10953 to 10954), and EQ follows with 3. This repeats the
            // 1-then-3 shape of slots 444 and 445.
            return arh[447] ?? ari(447, 10953, 1);
        }

        public static string EQ() {
            return arh[448] ?? ari(448, 10954, 3);
        }

        public static string Eq() {
            return arh[449] ?? ari(449, 10957, 11);
        }

        public static string ER() {
            return arh[450] ?? ari(450, 10968, 3);
        }

        public static string Er() {
            return arh[451] ?? ari(451, 10971, 6);
        }

        public static string ES() {
            return arh[452] ?? ari(452, 10977, 12);
        }

        public static string Es() {
            // Es and ET on slots 453 and 454 both pass 40: 10989 to 11029, then 11029 to 11069.
            return arh[453] ?? ari(453, 10989, 40);
        }

        public static string ET() {
            return arh[454] ?? ari(454, 11029, 40);
        }

        public static string Et() {
            return arh[455] ?? ari(455, 11069, 13);
        }

        public static string EU() {
            return arh[456] ?? ari(456, 11082, 11);
        }

        public static string Eu() {
            return arh[457] ?? ari(457, 11093, 12);
        }

        public static string EV() {
            return arh[458] ?? ari(458, 11105, 11);
        }

        public static string Ev() {
            return arh[459] ?? ari(459, 11116, 18);
        }

        public static string EW() {
            return arh[460] ?? ari(460, 11134, 12);
        }

        public static string Ew() {
            return arh[461] ?? ari(461, 11146, 11);
        }

        public static string EX() {
            return arh[462] ?? ari(462, 11157, 7);
        }

        public static string Ex() {
            return arh[463] ?? ari(463, 11164, 6);
        }

        public static string EY() {
            return arh[464] ?? ari(464, 11170, 11);
        }

        public static string Ey() {
            return arh[465] ?? ari(465, 11181, 8);
        }

        public static string EZ() {
            return arh[466] ?? ari(466, 11189, 6);
        }

        public static string Ez() {
            return arh[467] ?? ari(467, 11195, 11);
        }

        /// <summary>
        /// Names with a lower-case first letter begin at slot 468 and keep the same case order: eA
        /// on even 468, ea on odd 469.
        /// </summary>
        public static string eA() {
            return arh[468] ?? ari(468, 11206, 6);
        }

        public static string ea() {
            return arh[469] ?? ari(469, 11212, 6);
        }

        public static string eB() {
            return arh[470] ?? ari(470, 11218, 14);
        }

        public static string eb() {
            // Slot 471 spans 59: 11232 + 59 = 11291, which is eC's start. eC then spans 51, to
            // 11342.
            return arh[471] ?? ari(471, 11232, 59);
        }

        public static string eC() {
            return arh[472] ?? ari(472, 11291, 51);
        }

        public static string ec() {
            return arh[473] ?? ari(473, 11342, 11);
        }

        public static string eD() {
            return arh[474] ?? ari(474, 11353, 8);
        }

        public static string ed() {
            return arh[475] ?? ari(475, 11361, 16);
        }

        public static string eE() {
            return arh[476] ?? ari(476, 11377, 20);
        }

        public static string ee() {
            return arh[477] ?? ari(477, 11397, 12);
        }

        public static string eF() {
            return arh[478] ?? ari(478, 11409, 17);
        }

        public static string ef() {
            return arh[479] ?? ari(479, 11426, 11);
        }

        public static string eG() {
            return arh[480] ?? ari(480, 11437, 17);
        }

        public static string eg() {
            return arh[481] ?? ari(481, 11454, 19);
        }

        public static string eH() {
            return arh[482] ?? ari(482, 11473, 18);
        }

        public static string eh() {
            return arh[483] ?? ari(483, 11491, 21);
        }

        public static string eI() {
            // Slot 484 spans only 3, from 11512 to 11515, between an entry of 21 and one of 14.
            return arh[484] ?? ari(484, 11512, 3);
        }

        public static string ei() {
            return arh[485] ?? ari(485, 11515, 14);
        }

        public static string eJ() {
            return arh[486] ?? ari(486, 11529, 28);
        }

        public static string ej() {
            return arh[487] ?? ari(487, 11557, 21);
        }

        public static string eK() {
            return arh[488] ?? ari(488, 11578, 14);
        }

        public static string ek() {
            return arh[489] ?? ari(489, 11592, 29);
        }

        public static string eL() {
            return arh[490] ?? ari(490, 11621, 30);
        }

        public static string el() {
            return arh[491] ?? ari(491, 11651, 14);
        }

        public static string eM() {
            return arh[492] ?? ari(492, 11665, 18);
        }

        public static string em() {
            return arh[493] ?? ari(493, 11683, 12);
        }

        public static string eN() {
            return arh[494] ?? ari(494, 11695, 19);
        }

        public static string en() {
            // en and eO on slots 495 and 496 span 53 and 56: 11714 + 53 = 11767, and 11767 + 56 =
            // 11823, where eo begins.
            return arh[495] ?? ari(495, 11714, 53);
        }

        public static string eO() {
            return arh[496] ?? ari(496, 11767, 56);
        }

        public static string eo() {
            return arh[497] ?? ari(497, 11823, 20);
        }

        public static string eP() {
            return arh[498] ?? ari(498, 11843, 39);
        }

        public static string ep() {
            return arh[499] ?? ari(499, 11882, 44);
        }

        public static string eQ() {
            return arh[500] ?? ari(500, 11926, 20);
        }

        public static string eq() {
            return arh[501] ?? ari(501, 11946, 26);
        }

        public static string eR() {
            return arh[502] ?? ari(502, 11972, 24);
        }

        public static string er() {
            return arh[503] ?? ari(503, 11996, 24);
        }

        public static string eS() {
            // Slot 504 spans 80, from 12020. Adding es (69), eT (24), et (98) and eU (75) moves
            // the start through 12100, 12169, 12193 and 12291, ending at 12366.
            return arh[504] ?? ari(504, 12020, 80);
        }

        public static string es() {
            return arh[505] ?? ari(505, 12100, 69);
        }

        public static string eT() {
            return arh[506] ?? ari(506, 12169, 24);
        }

        public static string et() {
            return arh[507] ?? ari(507, 12193, 98);
        }

        public static string eU() {
            return arh[508] ?? ari(508, 12291, 75);
        }

        public static string eu() {
            return arh[509] ?? ari(509, 12366, 12);
        }

        public static string eV() {
            return arh[510] ?? ari(510, 12378, 20);
        }

        public static string ev() {
            return arh[511] ?? ari(511, 12398, 16);
        }

        public static string eW() {
            return arh[512] ?? ari(512, 12414, 9);
        }

        public static string ew() {
            return arh[513] ?? ari(513, 12423, 18);
        }

        public static string eX() {
            return arh[514] ?? ari(514, 12441, 12);
        }

        public static string ex() {
            return arh[515] ?? ari(515, 12453, 5);
        }

        public static string eY() {
            return arh[516] ?? ari(516, 12458, 18);
        }

        public static string ey() {
            return arh[517] ?? ari(517, 12476, 12);
        }

        public static string eZ() {
            return arh[518] ?? ari(518, 12488, 7);
        }

        public static string ez() {
            return arh[519] ?? ari(519, 12495, 12);
        }

        /// <summary>
        /// FA opens the F group on slot 520. Its start of 12507 is ez's 12495 + 12.
        /// </summary>
        public static string FA() {
            return arh[520] ?? ari(520, 12507, 8);
        }

        public static string Fa() {
            return arh[521] ?? ari(521, 12515, 3);
        }

        public static string FB() {
            return arh[522] ?? ari(522, 12518, 10);
        }

        public static string Fb() {
            return arh[523] ?? ari(523, 12528, 18);
        }

        public static string FC() {
            return arh[524] ?? ari(524, 12546, 15);
        }

        public static string Fc() {
            return arh[525] ?? ari(525, 12561, 12);
        }

        public static string FD() {
            return arh[526] ?? ari(526, 12573, 18);
        }

        public static string Fd() {
            return arh[527] ?? ari(527, 12591, 15);
        }

        public static string FE() {
            return arh[528] ?? ari(528, 12606, 13);
        }

        public static string Fe() {
            return arh[529] ?? ari(529, 12619, 23);
        }

        public static string FF() {
            return arh[530] ?? ari(530, 12642, 19);
        }

        public static string Ff() {
            return arh[531] ?? ari(531, 12661, 13);
        }

        public static string FG() {
            return arh[532] ?? ari(532, 12674, 21);
        }

        public static string Fg() {
            return arh[533] ?? ari(533, 12695, 27);
        }

        public static string FH() {
            return arh[534] ?? ari(534, 12722, 18);
        }

        public static string Fh() {
            // Slot 535 spans 4, from 12740 to 12744, where FI continues with 6.
            return arh[535] ?? ari(535, 12740, 4);
        }

        public static string FI() {
            return arh[536] ?? ari(536, 12744, 6);
        }

        public static string Fi() {
            return arh[537] ?? ari(537, 12750, 16);
        }

        public static string FJ() {
            return arh[538] ?? ari(538, 12766, 3);
        }

        public static string Fj() {
            return arh[539] ?? ari(539, 12769, 6);
        }

        public static string FK() {
            return arh[540] ?? ari(540, 12775, 18);
        }

        public static string Fk() {
            return arh[541] ?? ari(541, 12793, 5);
        }

        public static string FL() {
            return arh[542] ?? ari(542, 12798, 6);
        }

        public static string Fl() {
            return arh[543] ?? ari(543, 12804, 14);
        }

        public static string FM() {
            return arh[544] ?? ari(544, 12818, 11);
        }

        public static string Fm() {
            return arh[545] ?? ari(545, 12829, 9);
        }

        public static string FN() {
            return arh[546] ?? ari(546, 12838, 15);
        }

        public static string Fn() {
            return arh[547] ?? ari(547, 12853, 12);
        }

        public static string FO() {
            return arh[548] ?? ari(548, 12865, 10);
        }

        public static string Fo() {
            return arh[549] ?? ari(549, 12875, 13);
        }

        public static string FP() {
            return arh[550] ?? ari(550, 12888, 9);
        }

        public static string Fp() {
            return arh[551] ?? ari(551, 12897, 12);
        }

        public static string FQ() {
            return arh[552] ?? ari(552, 12909, 20);
        }

        public static string Fq() {
            // Fq and FR on slots 553 and 554 span 50 and 60: 12929 to 12979, then 12979 to 13039.
            return arh[553] ?? ari(553, 12929, 50);
        }

        public static string FR() {
            return arh[554] ?? ari(554, 12979, 60);
        }

        public static string Fr() {
            return arh[555] ?? ari(555, 13039, 14);
        }

        public static string FS() {
            return arh[556] ?? ari(556, 13053, 6);
        }

        public static string Fs() {
            return arh[557] ?? ari(557, 13059, 6);
        }

        public static string FT() {
            return arh[558] ?? ari(558, 13065, 22);
        }

        public static string Ft() {
            return arh[559] ?? ari(559, 13087, 15);
        }

        public static string FU() {
            return arh[560] ?? ari(560, 13102, 12);
        }

        public static string Fu() {
            return arh[561] ?? ari(561, 13114, 27);
        }

        public static string FV() {
            return arh[562] ?? ari(562, 13141, 21);
        }

        public static string Fv() {
            return arh[563] ?? ari(563, 13162, 21);
        }

        public static string FW() {
            return arh[564] ?? ari(564, 13183, 29);
        }

        public static string Fw() {
            return arh[565] ?? ari(565, 13212, 52);
        }

        public static string FX() {
            // Slot 566 spans 71, from 13264 to 13335. It follows Fw's 52, which started at 13212.
            return arh[566] ?? ari(566, 13264, 71);
        }

        public static string Fx() {
            return arh[567] ?? ari(567, 13335, 13);
        }

        public static string FY() {
            return arh[568] ?? ari(568, 13348, 15);
        }

        public static string Fy() {
            return arh[569] ?? ari(569, 13363, 18);
        }

        public static string FZ() {
            return arh[570] ?? ari(570, 13381, 12);
        }

        public static string Fz() {
            // Slot 571 spans 4, from 13393 to 13397, and is the last F upper/lower pair before fA.
            return arh[571] ?? ari(571, 13393, 4);
        }

        public static string fA() {
            return arh[572] ?? ari(572, 13397, 6);
        }

        public static string fa() {
            return arh[573] ?? ari(573, 13403, 11);
        }

        public static string fB() {
            return arh[574] ?? ari(574, 13414, 4);
        }

        public static string fb() {
            return arh[575] ?? ari(575, 13418, 6);
        }

        public static string fC() {
            return arh[576] ?? ari(576, 13424, 16);
        }

        public static string fc() {
            return arh[577] ?? ari(577, 13440, 8);
        }

        public static string fD() {
            return arh[578] ?? ari(578, 13448, 12);
        }

        public static string fd() {
            return arh[579] ?? ari(579, 13460, 11);
        }

        public static string fE() {
            return arh[580] ?? ari(580, 13471, 12);
        }

        public static string fe() {
            return arh[581] ?? ari(581, 13483, 14);
        }

        public static string fF() {
            return arh[582] ?? ari(582, 13497, 15);
        }

        public static string ff() {
            return arh[583] ?? ari(583, 13512, 7);
        }

        public static string fG() {
            return arh[584] ?? ari(584, 13519, 6);
        }

        public static string fg() {
            return arh[585] ?? ari(585, 13525, 14);
        }

        public static string fH() {
            return arh[586] ?? ari(586, 13539, 8);
        }

        public static string fh() {
            return arh[587] ?? ari(587, 13547, 10);
        }

        public static string fI() {
            return arh[588] ?? ari(588, 13557, 17);
        }

        public static string fi() {
            return arh[589] ?? ari(589, 13574, 12);
        }

        public static string fJ() {
            return arh[590] ?? ari(590, 13586, 10);
        }

        public static string fj() {
            return arh[591] ?? ari(591, 13596, 14);
        }

        public static string fK() {
            return arh[592] ?? ari(592, 13610, 19);
        }

        public static string fk() {
            return arh[593] ?? ari(593, 13629, 21);
        }

        public static string fL() {
            return arh[594] ?? ari(594, 13650, 16);
        }

        public static string fl() {
            return arh[595] ?? ari(595, 13666, 28);
        }

        public static string fM() {
            return arh[596] ?? ari(596, 13694, 24);
        }

        public static string fm() {
            return arh[597] ?? ari(597, 13718, 20);
        }

        public static string fN() {
            return arh[598] ?? ari(598, 13738, 19);
        }

        public static string fn() {
            // fn and fO on slots 599 and 600 span 107 and 112: 13757 + 107 = 13864, and 13864 +
            // 112 = 13976, where fo begins.
            return arh[599] ?? ari(599, 13757, 107);
        }

        public static string fO() {
            return arh[600] ?? ari(600, 13864, 112);
        }

        public static string fo() {
            return arh[601] ?? ari(601, 13976, 16);
        }

        public static string fP() {
            return arh[602] ?? ari(602, 13992, 16);
        }

        public static string fp() {
            return arh[603] ?? ari(603, 14008, 15);
        }

        public static string fQ() {
            return arh[604] ?? ari(604, 14023, 6);
        }

        public static string fq() {
            return arh[605] ?? ari(605, 14029, 15);
        }

        public static string fR() {
            return arh[606] ?? ari(606, 14044, 16);
        }

        public static string fr() {
            return arh[607] ?? ari(607, 14060, 17);
        }

        public static string fS() {
            return arh[608] ?? ari(608, 14077, 9);
        }

        public static string fs() {
            return arh[609] ?? ari(609, 14086, 16);
        }

        public static string fT() {
            return arh[610] ?? ari(610, 14102, 16);
        }

        public static string ft() {
            return arh[611] ?? ari(611, 14118, 10);
        }

        public static string fU() {
            return arh[612] ?? ari(612, 14128, 15);
        }

        public static string fu() {
            return arh[613] ?? ari(613, 14143, 20);
        }

        public static string fV() {
            return arh[614] ?? ari(614, 14163, 27);
        }

        public static string fv() {
            return arh[615] ?? ari(615, 14190, 17);
        }

        public static string fW() {
            return arh[616] ?? ari(616, 14207, 14);
        }

        public static string fw() {
            return arh[617] ?? ari(617, 14221, 18);
        }

        public static string fX() {
            return arh[618] ?? ari(618, 14239, 11);
        }

        public static string fx() {
            return arh[619] ?? ari(619, 14250, 7);
        }

        public static string fY() {
            return arh[620] ?? ari(620, 14257, 9);
        }

        public static string fy() {
            return arh[621] ?? ari(621, 14266, 8);
        }

        public static string fZ() {
            // Slot 622 spans 130, from 14274 to 14404. fz then spans 105, ending at 14509, where
            // GA opens the G group.
            return arh[622] ?? ari(622, 14274, 130);
        }

        public static string fz() {
            return arh[623] ?? ari(623, 14404, 105);
        }

        public static string GA() {
            return arh[624] ?? ari(624, 14509, 16);
        }

        public static string Ga() {
            return arh[625] ?? ari(625, 14525, 18);
        }

        public static string GB() {
            return arh[626] ?? ari(626, 14543, 18);
        }

        public static string Gb() {
            return arh[627] ?? ari(627, 14561, 13);
        }

        public static string GC() {
            return arh[628] ?? ari(628, 14574, 8);
        }

        public static string Gc() {
            return arh[629] ?? ari(629, 14582, 6);
        }

        public static string GD() {
            return arh[630] ?? ari(630, 14588, 16);
        }

        public static string Gd() {
            return arh[631] ?? ari(631, 14604, 20);
        }

        public static string GE() {
            return arh[632] ?? ari(632, 14624, 15);
        }

        public static string Ge() {
            return arh[633] ?? ari(633, 14639, 12);
        }

        public static string GF() {
            return arh[634] ?? ari(634, 14651, 15);
        }

        public static string Gf() {
            return arh[635] ?? ari(635, 14666, 12);
        }

        public static string GG() {
            return arh[636] ?? ari(636, 14678, 12);
        }

        public static string Gg() {
            // Slots 637, 640 and 643 each pass 4, every third slot in this stretch. Their ranges
            // are 14690 to 14694, 14712 to 14716 and 14737 to 14741.
            return arh[637] ?? ari(637, 14690, 4);
        }

        public static string GH() {
            return arh[638] ?? ari(638, 14694, 6);
        }

        public static string Gh() {
            return arh[639] ?? ari(639, 14700, 12);
        }

        public static string GI() {
            return arh[640] ?? ari(640, 14712, 4);
        }

        public static string Gi() {
            return arh[641] ?? ari(641, 14716, 9);
        }

        public static string GJ() {
            return arh[642] ?? ari(642, 14725, 12);
        }

        public static string Gj() {
            return arh[643] ?? ari(643, 14737, 4);
        }

        public static string GK() {
            return arh[644] ?? ari(644, 14741, 9);
        }

        public static string Gk() {
            return arh[645] ?? ari(645, 14750, 13);
        }

        public static string GL() {
            return arh[646] ?? ari(646, 14763, 11);
        }

        public static string Gl() {
            return arh[647] ?? ari(647, 14774, 12);
        }

        public static string GM() {
            return arh[648] ?? ari(648, 14786, 16);
        }

        public static string Gm() {
            return arh[649] ?? ari(649, 14802, 15);
        }

        public static string GN() {
            return arh[650] ?? ari(650, 14817, 16);
        }

        public static string Gn() {
            return arh[651] ?? ari(651, 14833, 18);
        }

        public static string GO() {
            return arh[652] ?? ari(652, 14851, 19);
        }

        public static string Go() {
            return arh[653] ?? ari(653, 14870, 15);
        }

        public static string GP() {
            // GP passes 214 on slot 654, the largest third argument in this file: 14885 + 214 =
            // 15099, Gp's start. Gp then spans 169, to 15268.
            return arh[654] ?? ari(654, 14885, 214);
        }

        public static string Gp() {
            return arh[655] ?? ari(655, 15099, 169);
        }

        /// <summary>
        /// Slots 656 through 703 repeat a six-slot shape eight times: a 16, two mid-sized values, a
        /// 15, then two wide values. Here that is 16, 27, 21, 15, 187 and 123, running from 15268
        /// to 15657.
        /// </summary>
        public static string GQ() {
            return arh[656] ?? ari(656, 15268, 16);
        }

        public static string Gq() {
            return arh[657] ?? ari(657, 15284, 27);
        }

        public static string GR() {
            return arh[658] ?? ari(658, 15311, 21);
        }

        public static string Gr() {
            return arh[659] ?? ari(659, 15332, 15);
        }

        public static string GS() {
            // GS spans 187, from 15347 to 15534, and Gs spans 123, to 15657, where the next
            // six-slot group starts with GT's 16.
            return arh[660] ?? ari(660, 15347, 187);
        }

        public static string Gs() {
            return arh[661] ?? ari(661, 15534, 123);
        }

        public static string GT() {
            return arh[662] ?? ari(662, 15657, 16);
        }

        public static string Gt() {
            return arh[663] ?? ari(663, 15673, 27);
        }

        public static string GU() {
            return arh[664] ?? ari(664, 15700, 21);
        }

        public static string Gu() {
            return arh[665] ?? ari(665, 15721, 15);
        }

        public static string GV() {
            // The third group's wide pair spans 144 and 141: 15736 to 15880, then 15880 to 16021.
            return arh[666] ?? ari(666, 15736, 144);
        }

        public static string Gv() {
            return arh[667] ?? ari(667, 15880, 141);
        }

        public static string GW() {
            return arh[668] ?? ari(668, 16021, 16);
        }

        public static string Gw() {
            return arh[669] ?? ari(669, 16037, 43);
        }

        public static string GX() {
            return arh[670] ?? ari(670, 16080, 27);
        }

        public static string Gx() {
            return arh[671] ?? ari(671, 16107, 15);
        }

        public static string GY() {
            // The fourth group's wide pair spans 151 and 164: 16122 to 16273, then 16273 to 16437.
            return arh[672] ?? ari(672, 16122, 151);
        }

        public static string Gy() {
            return arh[673] ?? ari(673, 16273, 164);
        }

        public static string GZ() {
            return arh[674] ?? ari(674, 16437, 16);
        }

        public static string Gz() {
            return arh[675] ?? ari(675, 16453, 39);
        }

        public static string gA() {
            return arh[676] ?? ari(676, 16492, 27);
        }

        public static string ga() {
            return arh[677] ?? ari(677, 16519, 15);
        }

        public static string gB() {
            // The fifth group's wide pair spans 157 and 150, from 16534 through 16691 to 16841.
            return arh[678] ?? ari(678, 16534, 157);
        }

        public static string gb() {
            return arh[679] ?? ari(679, 16691, 150);
        }

        public static string gC() {
            return arh[680] ?? ari(680, 16841, 16);
        }

        public static string gc() {
            return arh[681] ?? ari(681, 16857, 30);
        }

        public static string gD() {
            return arh[682] ?? ari(682, 16887, 39);
        }

        public static string gd() {
            return arh[683] ?? ari(683, 16926, 15);
        }

        public static string gE() {
            return arh[684] ?? ari(684, 16941, 123);
        }

        public static string ge() {
            return arh[685] ?? ari(685, 17064, 118);
        }

        public static string gF() {
            return arh[686] ?? ari(686, 17182, 16);
        }

        public static string gf() {
            return arh[687] ?? ari(687, 17198, 25);
        }

        public static string gG() {
            return arh[688] ?? ari(688, 17223, 27);
        }

        public static string gg() {
            return arh[689] ?? ari(689, 17250, 15);
        }

        public static string gH() {
            // The seventh group's wide pair spans 112 and 92, from 17265 through 17377 to 17469.
            return arh[690] ?? ari(690, 17265, 112);
        }

        public static string gh() {
            return arh[691] ?? ari(691, 17377, 92);
        }

        public static string gI() {
            return arh[692] ?? ari(692, 17469, 16);
        }

        public static string gi() {
            return arh[693] ?? ari(693, 17485, 30);
        }

        public static string gJ() {
            return arh[694] ?? ari(694, 17515, 43);
        }

        public static string gj() {
            return arh[695] ?? ari(695, 17558, 15);
        }

        public static string gK() {
            return arh[696] ?? ari(696, 17573, 95);
        }

        public static string gk() {
            return arh[697] ?? ari(697, 17668, 125);
        }

        public static string gL() {
            return arh[698] ?? ari(698, 17793, 16);
        }

        public static string gl() {
            return arh[699] ?? ari(699, 17809, 34);
        }

        public static string gM() {
            return arh[700] ?? ari(700, 17843, 43);
        }

        public static string gm() {
            return arh[701] ?? ari(701, 17886, 15);
        }

        public static string gN() {
            // The eighth and last group's wide pair spans 146 and 120, from 17901 through 18047 to
            // 18167.
            return arh[702] ?? ari(702, 17901, 146);
        }

        public static string gn() {
            return arh[703] ?? ari(703, 18047, 120);
        }

        /// <summary>
        /// The six-slot shape ends here: gO on slot 704 spans 15 rather than 16, from 18167 to
        /// 18182.
        /// </summary>
        public static string gO() {
            return arh[704] ?? ari(704, 18167, 15);
        }

        public static string go() {
            return arh[705] ?? ari(705, 18182, 23);
        }

        public static string gP() {
            return arh[706] ?? ari(706, 18205, 15);
        }

        public static string gp() {
            return arh[707] ?? ari(707, 18220, 12);
        }

        public static string gQ() {
            return arh[708] ?? ari(708, 18232, 15);
        }

        public static string gq() {
            return arh[709] ?? ari(709, 18247, 13);
        }

        public static string gR() {
            return arh[710] ?? ari(710, 18260, 14);
        }

        public static string gr() {
            return arh[711] ?? ari(711, 18274, 15);
        }

        public static string gS() {
            return arh[712] ?? ari(712, 18289, 16);
        }

        public static string gs() {
            return arh[713] ?? ari(713, 18305, 9);
        }

        public static string gT() {
            // Slot 714 spans 4, from 18314 to 18318. gt continues with 6.
            return arh[714] ?? ari(714, 18314, 4);
        }

        public static string gt() {
            return arh[715] ?? ari(715, 18318, 6);
        }

        public static string gU() {
            return arh[716] ?? ari(716, 18324, 13);
        }

        public static string gu() {
            return arh[717] ?? ari(717, 18337, 15);
        }

        public static string gV() {
            // gV and gv span 90 and 93: 18352 to 18442, then 18442 to 18535.
            return arh[718] ?? ari(718, 18352, 90);
        }

        public static string gv() {
            return arh[719] ?? ari(719, 18442, 93);
        }

        public static string gW() {
            return arh[720] ?? ari(720, 18535, 16);
        }

        public static string gw() {
            return arh[721] ?? ari(721, 18551, 13);
        }

        public static string gX() {
            return arh[722] ?? ari(722, 18564, 15);
        }

        public static string gx() {
            return arh[723] ?? ari(723, 18579, 17);
        }

        public static string gY() {
            // gY and gy on slots 724 and 725 span 98 and 102, from 18596 through 18694 to 18796.
            return arh[724] ?? ari(724, 18596, 98);
        }

        public static string gy() {
            return arh[725] ?? ari(725, 18694, 102);
        }

        public static string gZ() {
            return arh[726] ?? ari(726, 18796, 16);
        }

        public static string gz() {
            return arh[727] ?? ari(727, 18812, 17);
        }

        /// <summary>
        /// HA opens the H group on slot 728 at 18829, which is gz's 18812 + 17.
        /// </summary>
        public static string HA() {
            return arh[728] ?? ari(728, 18829, 12);
        }

        public static string Ha() {
            return arh[729] ?? ari(729, 18841, 19);
        }

        public static string HB() {
            return arh[730] ?? ari(730, 18860, 30);
        }

        public static string Hb() {
            return arh[731] ?? ari(731, 18890, 27);
        }

        public static string HC() {
            return arh[732] ?? ari(732, 18917, 19);
        }

        public static string Hc() {
            return arh[733] ?? ari(733, 18936, 21);
        }

        public static string HD() {
            return arh[734] ?? ari(734, 18957, 12);
        }

        public static string Hd() {
            return arh[735] ?? ari(735, 18969, 21);
        }

        public static string HE() {
            // HE spans 84, from 18990 to 19074. He, HF, Hf and HG add 70, 17, 105 and 94, so their
            // starts run 19074, 19144, 19161 and 19266, ending at 19360.
            return arh[736] ?? ari(736, 18990, 84);
        }

        public static string He() {
            return arh[737] ?? ari(737, 19074, 70);
        }

        public static string HF() {
            return arh[738] ?? ari(738, 19144, 17);
        }

        public static string Hf() {
            return arh[739] ?? ari(739, 19161, 105);
        }

        public static string HG() {
            return arh[740] ?? ari(740, 19266, 94);
        }

        public static string Hg() {
            return arh[741] ?? ari(741, 19360, 22);
        }

        public static string HH() {
            return arh[742] ?? ari(742, 19382, 21);
        }

        public static string Hh() {
            return arh[743] ?? ari(743, 19403, 21);
        }

        public static string HI() {
            return arh[744] ?? ari(744, 19424, 28);
        }

        public static string Hi() {
            return arh[745] ?? ari(745, 19452, 19);
        }

        public static string HJ() {
            return arh[746] ?? ari(746, 19471, 20);
        }

        public static string Hj() {
            return arh[747] ?? ari(747, 19491, 23);
        }

        public static string HK() {
            // Slot 748 spans 87, from 19514 to 19601, where the last accessor starts.
            return arh[748] ?? ari(748, 19514, 87);
        }

        /// <summary>
        /// Hk is the last accessor, on slot 749. Its call spans 70 from 19601, so the run ends at
        /// 19601 + 70 = 19671, the highest value any call here reaches.
        /// </summary>
        public static string Hk() {
            return arh[749] ?? ari(749, 19601, 70);
        }
    }
}
