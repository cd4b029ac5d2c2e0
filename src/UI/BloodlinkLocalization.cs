/*
 * Translates user-interface text between English and Brazilian Portuguese from one table of
 * English-to-Portuguese pairs. Two lookup dictionaries are built from that table, one for each
 * direction. From each dictionary comes one regular expression that finds any of its longer keys
 * as a whole word or phrase. Text picks the direction from the shared Portuguese flag, tries the
 * whole string as an exact key first, and otherwise swaps each phrase it recognises inside the
 * string, leaving the rest as it was. The English direction reverses the table, so text already
 * turned into Portuguese converts back once the flag is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ULTRAKILL.Bloodlink.UI
{
    /// <summary>
    /// Every member is static and is built once, in declaration order, when the class is first
    /// used. All later calls reuse the same dictionaries and Regex objects.
    /// </summary>
    internal static class BloodlinkLocalization
    {
        /// <summary>
        /// Selects the direction Text uses. When true, English keys become Portuguese; when false,
        /// Portuguese text is mapped back to English. The class keeps no reference to strings it
        /// has already returned, so changing the flag only affects later calls.
        /// </summary>
        internal static bool Portuguese { get; set; }
        /// <summary>
        /// Feeds both directions: in each pair the English text comes first and the Portuguese
        /// second. English keys must be unique, because the forward map uses ToDictionary, which
        /// throws on a repeated key and would make the class fail to initialise. Order matters for
        /// the reverse map, where the earliest pair wins when two English strings share a
        /// Portuguese text. For instance, "FINALIZING LEVEL SETUP" and "FINISHING LEVEL SETUP" both
        /// give "FINALIZANDO FASE", which reverses to "FINALIZING LEVEL SETUP". Pairs such as
        /// "MENU" and "BRUTAL" map to themselves and come out the same either way.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Entries =
        {
            new KeyValuePair<string, string>("MICROPHONE", "MICROFONE"),
            new KeyValuePair<string, string>("WINDOWS DEFAULT", "PADRÃO DO WINDOWS"),
            new KeyValuePair<string, string>("STEAM DEFAULT", "PADRÃO DO STEAM"),
            new KeyValuePair<string, string>("VOICE", "VOZ"),
            new KeyValuePair<string, string>("OPEN MICROPHONE", "MICROFONE ABERTO"),
            new KeyValuePair<string, string>("OPEN MICROPHONE ACTIVE", "MICROFONE ABERTO ATIVO"),
            new KeyValuePair<string, string>("OPEN MICROPHONE PAUSED", "MICROFONE ABERTO PAUSADO"),
            new KeyValuePair<string, string>("VOICE CHAT", "CHAT DE VOZ"),
            new KeyValuePair<string, string>("PUSH TO TALK KEY", "TECLA PARA FALAR"),
            new KeyValuePair<string, string>("VOICE VOLUME", "VOLUME DE VOZ"),
            new KeyValuePair<string, string>("PROXIMITY VOICE", "VOZ POR DISTÂNCIA"),
            new KeyValuePair<string, string>("STEAM ROOMS", "SALAS STEAM"),
            new KeyValuePair<string, string>("STEAM ROOM CODE", "CÓDIGO DA SALA STEAM"),
            new KeyValuePair<string, string>("INVITE", "CONVIDAR"),
            new KeyValuePair<string, string>("Searching Steam rooms...", "Procurando salas Steam..."),
            new KeyValuePair<string, string>("Enter a numeric Steam room code.", "Informe um código numérico de sala Steam."),
            new KeyValuePair<string, string>("Leave the current room before accepting another invitation.", "Saia da sala atual antes de aceitar outro convite."),
            new KeyValuePair<string, string>("P2P ROOMS", "SALAS P2P"),
            new KeyValuePair<string, string>("LOCAL ROOMS", "SALAS LOCAIS"),
            new KeyValuePair<string, string>("DESTINATION", "DESTINO"),
            new KeyValuePair<string, string>("CAMPAIGN", "CAMPANHA"),
            new KeyValuePair<string, string>("AUTO: P2P / CODE CONNECTION", "AUTO: P2P / CONEXÃO POR CÓDIGO"),
            new KeyValuePair<string, string>("Wait for the room search to finish.", "Aguarde a busca de salas terminar."),
            new KeyValuePair<string, string>("USE JOIN VIA CODE TO CONNECT.", "USE ENTRAR VIA CÓDIGO PARA CONECTAR."),
            new KeyValuePair<string, string>("Enter a valid room code.", "Informe um código de sala válido."),
            new KeyValuePair<string, string>("Preparing P2P connection...", "Preparando conexão P2P..."),
            new KeyValuePair<string, string>("Hosting P2P room. Players can join from the room list.", "Sala P2P aberta. Os jogadores podem entrar pela lista de salas."),
            new KeyValuePair<string, string>("Joining P2P room...", "Entrando na sala P2P..."),
            new KeyValuePair<string, string>("Preparing code connection...", "Preparando conexão por código..."),
            new KeyValuePair<string, string>("Hosting code connection. Room code: ", "Conexão por código aberta. Código da sala: "),
            new KeyValuePair<string, string>("Joining through room code...", "Entrando pelo código da sala..."),
            new KeyValuePair<string, string>("LOCAL NETWORK", "REDE LOCAL"),
            new KeyValuePair<string, string>("CODE CONNECTION", "CONEXÃO POR CÓDIGO"),
            new KeyValuePair<string, string>("ROOMS", "SALAS"),
            new KeyValuePair<string, string>("ROOM CODE", "CÓDIGO DA SALA"),
            new KeyValuePair<string, string>("Searching P2P rooms...", "Procurando salas P2P..."),
            new KeyValuePair<string, string>("P2P rooms found: ", "Salas P2P encontradas: "),
            new KeyValuePair<string, string>("P2P search failed: ", "Falha na busca P2P: "),
            new KeyValuePair<string, string>("P2P host failed: ", "Falha ao hospedar em P2P: "),
            new KeyValuePair<string, string>("P2P join failed: ", "Falha ao entrar em P2P: "),
            new KeyValuePair<string, string>("P2P room update failed: ", "Falha ao atualizar a sala P2P: "),
            new KeyValuePair<string, string>("P2P room ready. Friends can find it in JOIN.", "Sala P2P pronta. Seus amigos podem encontrá-la em ENTRAR."),
            new KeyValuePair<string, string>("Connecting through P2P...", "Conectando por P2P..."),
            new KeyValuePair<string, string>("Code connection ready. Share code: ", "Conexão por código pronta. Compartilhe o código: "),
            new KeyValuePair<string, string>("Connecting through room code...", "Conectando pelo código da sala..."),
            new KeyValuePair<string, string>("EOS ROOM ID", "ID DA SALA EOS"),
            new KeyValuePair<string, string>("ROOM ID / RELAY", "ID DA SALA / RELAY"),
            new KeyValuePair<string, string>("ROOMS / EOS + LAN", "SALAS / EOS + LAN"),
            new KeyValuePair<string, string>("UNITY RELAY CODE", "CÓDIGO UNITY RELAY"),
            new KeyValuePair<string, string>("EOS / INTERNET", "EOS / INTERNET"),
            new KeyValuePair<string, string>("Searching EOS rooms...", "Procurando salas EOS..."),
            new KeyValuePair<string, string>("EOS rooms found: ", "Salas EOS encontradas: "),
            new KeyValuePair<string, string>("EOS search failed: ", "Falha na busca EOS: "),
            new KeyValuePair<string, string>("EOS host failed: ", "Falha ao hospedar no EOS: "),
            new KeyValuePair<string, string>("EOS join failed: ", "Falha ao entrar no EOS: "),
            new KeyValuePair<string, string>("EOS room update failed: ", "Falha ao atualizar a sala EOS: "),
            new KeyValuePair<string, string>("EOS room ready. Friends can find it in JOIN.", "Sala EOS pronta. Seus amigos podem encontrá-la em ENTRAR."),
            new KeyValuePair<string, string>("Connecting through EOS P2P...", "Conectando pelo EOS P2P..."),
            new KeyValuePair<string, string>("Signing in to Epic Online Services...", "Entrando no Epic Online Services..."),
            new KeyValuePair<string, string>("Hosting EOS lobby. Players can join from the room list.", "Sala EOS aberta. Os jogadores podem entrar pela lista de salas."),
            new KeyValuePair<string, string>("Joining EOS lobby...", "Entrando na sala EOS..."),
            new KeyValuePair<string, string>("CLOSE", "FECHAR"),
            new KeyValuePair<string, string>("BACK", "VOLTAR"),
            new KeyValuePair<string, string>("M A P", "M A P A"),
            new KeyValuePair<string, string>("S E T T I N G S", "C O N F I G U R A Ç Õ E S"),
            new KeyValuePair<string, string>("R O O M S   /   L A N", "S A L A S   /   L A N"),
            new KeyValuePair<string, string>("MAP UNAVAILABLE IN THIS INSTALLATION", "MAPA INDISPONÍVEL NESTA INSTALAÇÃO"),
            new KeyValuePair<string, string>("PLEASE WAIT...", "AGUARDE..."),
            new KeyValuePair<string, string>("READY", "PRONTO"),
            new KeyValuePair<string, string>("YOU ARE READY", "VOCÊ ESTÁ PRONTO"),
            new KeyValuePair<string, string>("CLOSE ROOM", "FECHAR SALA"),
            new KeyValuePair<string, string>("LEAVE ROOM", "SAIR DA SALA"),
            new KeyValuePair<string, string>("CONNECTION", "CONEXÃO"),
            new KeyValuePair<string, string>("YOUR NAME", "SEU NOME"),
            new KeyValuePair<string, string>("ROOM NAME", "NOME DA SALA"),
            new KeyValuePair<string, string>("VISIBILITY", "VISIBILIDADE"),
            new KeyValuePair<string, string>("PUBLIC", "PÚBLICA"),
            new KeyValuePair<string, string>("PRIVATE", "PRIVADA"),
            new KeyValuePair<string, string>("PASSWORD (LAN)", "SENHA (LAN)"),
            new KeyValuePair<string, string>("UDP PORT", "PORTA UDP"),
            new KeyValuePair<string, string>("ADAPTER", "ADAPTADOR"),
            new KeyValuePair<string, string>("FRIENDLY FIRE", "FOGO AMIGO"),
            new KeyValuePair<string, string>("ENABLED", "ATIVADO"),
            new KeyValuePair<string, string>("DISABLED", "DESATIVADO"),
            new KeyValuePair<string, string>("DIFFICULTY", "DIFICULDADE"),
            new KeyValuePair<string, string>("CO-OP PROFILE", "PERFIL CO-OP"),
            new KeyValuePair<string, string>("RELAY CODE", "CÓDIGO RELAY"),
            new KeyValuePair<string, string>("NO CODE", "SEM CÓDIGO"),
            new KeyValuePair<string, string>("PLAYER SPEED", "VELOCIDADE"),
            new KeyValuePair<string, string>("RESYNC WORLD", "RESSINCRONIZAR MUNDO"),
            new KeyValuePair<string, string>("COPY CODE", "COPIAR CÓDIGO"),
            new KeyValuePair<string, string>("Search...", "Pesquisar..."),
            new KeyValuePair<string, string>("REFRESH", "ATUALIZAR"),
            new KeyValuePair<string, string>("JOIN VIA CODE", "ENTRAR VIA CÓDIGO"),
            new KeyValuePair<string, string>("ROOM / MAP                              PLAYERS               PING", "SALA / MAPA                              PLAYERS               PING"),
            new KeyValuePair<string, string>("JOIN VIA IP", "ENTRAR POR IP"),
            new KeyValuePair<string, string>("RETRY", "TENTAR NOVAMENTE"),
            new KeyValuePair<string, string>("SEARCHING LOCAL NETWORK...", "PROCURANDO SALAS NA REDE LOCAL..."),
            new KeyValuePair<string, string>("NO ROOMS FOUND", "NENHUMA SALA ENCONTRADA"),
            new KeyValuePair<string, string>(" [PASSWORD]", " [SENHA]"),
            new KeyValuePair<string, string>("LOADING V1 MODEL...", "CARREGANDO MODELO V1..."),
            new KeyValuePair<string, string>("RELOAD MODEL", "CARREGAR NOVAMENTE"),
            new KeyValuePair<string, string>("RESET", "RESTAURAR"),
            new KeyValuePair<string, string>("ROTATION ON", "GIRO ON"),
            new KeyValuePair<string, string>("ROTATION OFF", "GIRO OFF"),
            new KeyValuePair<string, string>("ARMOR", "ARMADURA"),
            new KeyValuePair<string, string>("DETAILS", "DETALHES"),
            new KeyValuePair<string, string>("LIGHTS", "LUZES"),
            new KeyValuePair<string, string>("GLOW", "BRILHO"),
            new KeyValuePair<string, string>("OPACITY", "OPACIDADE"),
            new KeyValuePair<string, string>("WEAPON", "ARMA"),
            new KeyValuePair<string, string>("VARIANT", "VARIANTE"),
            new KeyValuePair<string, string>("RESET VIEW", "RESTAURAR VISTA"),
            new KeyValuePair<string, string>("PUNCH", "SOCO"),
            new KeyValuePair<string, string>("COIN", "MOEDA"),
            new KeyValuePair<string, string>("CHESS: VS PLAYER", "XADREZ: VS PLAYER"),
            new KeyValuePair<string, string>("CHESS: VS BOT", "XADREZ: VS BOT"),
            new KeyValuePair<string, string>("PROMOTION", "PROMOÇÃO"),
            new KeyValuePair<string, string>("NETWORK: ", "REDE: "),
            new KeyValuePair<string, string>(" PLAYERS", " JOGADORES"),
            new KeyValuePair<string, string>("TEXT SIZE", "TAMANHO TEXTO"),
            new KeyValuePair<string, string>("COLOR PALETTE", "PALETA DE CORES"),
            new KeyValuePair<string, string>("V1 PALETTE", "PALETA DO V1"),
            new KeyValuePair<string, string>("EDITING: ", "EDITANDO: "),
            new KeyValuePair<string, string>("CONFIRM", "CONFIRMAR"),
            new KeyValuePair<string, string>("Enter a valid Relay code.", "Informe um código Relay válido."),
            new KeyValuePair<string, string>("LEAVE", "SAIR"),
            new KeyValuePair<string, string>("HOST IP", "IP DO HOST"),
            new KeyValuePair<string, string>("PASSWORD", "SENHA"),
            new KeyValuePair<string, string>("CONNECT", "CONECTAR"),
            new KeyValuePair<string, string>("Enter a valid host address.", "Informe um endereço e uma porta UDP válidos."),
            new KeyValuePair<string, string>("ENTER PASSWORD", "INSIRA A SENHA"),
            new KeyValuePair<string, string>("Leave the current session before joining another room.", "Saia da sessão atual antes de entrar em outra sala."),
            new KeyValuePair<string, string>("CANCEL", "CANCELAR"),
            new KeyValuePair<string, string>("Invalid color. Use #RRGGBB; the last valid color was restored.", "Cor inválida. Use #RRGGBB; a última cor válida foi restaurada."),
            new KeyValuePair<string, string>("MODEL UNAVAILABLE. TRY RELOADING.", "MODELO INDISPONÍVEL. TENTE CARREGAR NOVAMENTE."),
            new KeyValuePair<string, string>("DRAG TO ROTATE / SCROLL TO ZOOM", "ARRASTE PARA GIRAR / RODA PARA ZOOM"),
            new KeyValuePair<string, string>("YOU", "VOCÊ"),
            new KeyValuePair<string, string>("WAITING FOR PLAYERS", "AGUARDANDO JOGADORES"),
            new KeyValuePair<string, string>("KICK", "EXPULSAR"),
            new KeyValuePair<string, string>("VIEW STEAM PROFILE", "VER PERFIL STEAM"),
            new KeyValuePair<string, string>("KICK PLAYER?", "EXPULSAR JOGADOR?"),
            new KeyValuePair<string, string>("CANCEL SYNCHRONIZATION", "CANCELAR SINCRONIZAÇÃO"),
            new KeyValuePair<string, string>("LEAVE SESSION", "SAIR DA SESSÃO"),
            new KeyValuePair<string, string>("LOADING ULTRAKILL CONTROLS...  [ESC] CLOSE", "CARREGANDO CONTROLES NATIVOS DO ULTRAKILL...  [ESC] FECHAR"),
            new KeyValuePair<string, string>("DEAD / SPECTATING", "ELIMINADO / ESPECTADOR"),
            new KeyValuePair<string, string>("  /  NO SIGNAL", "  /  SEM SINAL"),
            new KeyValuePair<string, string>("You were kicked by the host.", "Você foi expulso pelo host."),
            new KeyValuePair<string, string>("GAME MODE", "MODO DE JOGO"),
            new KeyValuePair<string, string>("CHESS", "XADREZ"),
            new KeyValuePair<string, string>("LANGUAGE", "IDIOMA"),
            new KeyValuePair<string, string>("PORTUGUÊS", "PORTUGUÊS"),
            new KeyValuePair<string, string>("HOST", "HOSPEDAR"),
            new KeyValuePair<string, string>("JOIN", "ENTRAR"),
            new KeyValuePair<string, string>("OPTIONS", "OPÇÕES"),
            new KeyValuePair<string, string>("START", "INICIAR"),
            new KeyValuePair<string, string>("MENU", "MENU"),
            new KeyValuePair<string, string>("NORMAL", "NORMAL"),
            new KeyValuePair<string, string>("CHAOS", "CAOS"),
            new KeyValuePair<string, string>("RESTARTING CHECKPOINT", "REINICIANDO CHECKPOINT"),
            new KeyValuePair<string, string>("ENGLISH", "INGLÊS"),
            new KeyValuePair<string, string>("CONNECTING", "CONECTANDO"),
            new KeyValuePair<string, string>("ONLINE", "CONECTADO"),
            new KeyValuePair<string, string>("OFFLINE", "DESCONECTADO"),
            new KeyValuePair<string, string>("PLAYERS", "JOGADORES"),
            new KeyValuePair<string, string>("SPECTATOR", "ESPECTADOR"),
            new KeyValuePair<string, string>("DEAD", "MORTO"),
            new KeyValuePair<string, string>("WHITE", "BRANCAS"),
            new KeyValuePair<string, string>("BLACK", "PRETAS"),
            new KeyValuePair<string, string>("WHITE TURN", "VEZ DAS BRANCAS"),
            new KeyValuePair<string, string>("BLACK TURN", "VEZ DAS PRETAS"),
            new KeyValuePair<string, string>("GAME OVER", "FIM DE JOGO"),
            new KeyValuePair<string, string>("READY [OK]", "PRONTO [OK]"),
            new KeyValuePair<string, string>("LEVEL SYNC", "SINCRONIZAÇÃO DA FASE"),
            new KeyValuePair<string, string>("LEVEL SYNCHRONIZATION", "SINCRONIZAÇÃO DE FASE"),
            new KeyValuePair<string, string>("WAITING FOR HOST", "ESPERANDO O HOST"),
            new KeyValuePair<string, string>("WAITING FOR THE PARTY", "ESPERANDO O GRUPO"),
            new KeyValuePair<string, string>("CLICK READY WHEN THE LEVEL IS VISIBLE", "CLIQUE EM READY QUANDO A FASE ESTIVER VISÍVEL"),
            new KeyValuePair<string, string>("LOADING LEVEL", "FASE CARREGANDO"),
            new KeyValuePair<string, string>("WAITING FOR SCENE ACTIVATION", "ESPERANDO ATIVAÇÃO DA FASE"),
            new KeyValuePair<string, string>("WAITING FOR PLAYER SPAWN", "ESPERANDO JOGADOR APARECER"),
            new KeyValuePair<string, string>("FINALIZING LEVEL SETUP", "FINALIZANDO FASE"),
            new KeyValuePair<string, string>("FINISHING LEVEL SETUP", "FINALIZANDO FASE"),
            new KeyValuePair<string, string>("PLAYERS READY", "JOGADORES PRONTOS"),
            new KeyValuePair<string, string>("READY:", "PRONTOS:"),
            new KeyValuePair<string, string>("READY - WAITING FOR HOST", "PRONTO - ESPERANDO HOST"),
            new KeyValuePair<string, string>("READY CONFIRMED - WAITING FOR THE PARTY", "PRONTO CONFIRMADO - ESPERANDO O GRUPO"),
            new KeyValuePair<string, string>("READY CONFIRMED - WAITING FOR HOST", "PRONTO CONFIRMADO - ESPERANDO HOST"),
            new KeyValuePair<string, string>("ROOK", "TORRE"),
            new KeyValuePair<string, string>("KNIGHT", "CAVALO"),
            new KeyValuePair<string, string>("BISHOP", "BISPO"),
            new KeyValuePair<string, string>("QUEEN", "RAINHA"),
            new KeyValuePair<string, string>("CLASSIC", "CLÁSSICO"),
            new KeyValuePair<string, string>("BALANCED", "EQUILIBRADO"),
            new KeyValuePair<string, string>("RESPAWN / CHECKPOINT", "RENASCER / CHECKPOINT"),
            new KeyValuePair<string, string>("RESPAWN  [R]", "RENASCER  [R]"),
            new KeyValuePair<string, string>("CANCEL JOIN SYNC", "CANCELAR SINCRONIZAÇÃO DE ENTRADA"),
            new KeyValuePair<string, string>("CANCEL LEVEL CHANGE", "CANCELAR TROCA DE FASE"),
            new KeyValuePair<string, string>("OPEN SESSION MENU", "ABRIR MENU DA SESSÃO"),
            new KeyValuePair<string, string>("DISCONNECT AND CLOSE READY SCREEN", "DESCONECTAR E FECHAR READY"),
            new KeyValuePair<string, string>("I'M READY - START WHEN EVERYONE IS READY", "ESTOU PRONTO - INICIAR QUANDO TODOS ESTIVEREM PRONTOS"),
            new KeyValuePair<string, string>("Offline", "Desconectado"),
            new KeyValuePair<string, string>("Hosting ", "Hospedando "),
            new KeyValuePair<string, string>(". Waiting for players.", ". Aguardando jogadores."),
            new KeyValuePair<string, string>("A level transition is already in progress.", "Uma troca de fase já está em andamento."),
            new KeyValuePair<string, string>("Selected mission is not available in this game build.", "A missão selecionada não está disponível nesta versão do jogo."),
            new KeyValuePair<string, string>("Host is loading ", "O host está carregando "),
            new KeyValuePair<string, string>("Could not load selected level: ", "Não foi possível carregar a fase: "),
            new KeyValuePair<string, string>("Host failed: ", "Falha ao hospedar: "),
            new KeyValuePair<string, string>("Relay room ready. Share code: ", "Sala Relay pronta. Compartilhe o código: "),
            new KeyValuePair<string, string>("Relay host failed: ", "Falha ao hospedar no Relay: "),
            new KeyValuePair<string, string>("Connecting through Unity Relay...", "Conectando pelo Unity Relay..."),
            new KeyValuePair<string, string>("Relay join failed: ", "Falha ao entrar pelo Relay: "),
            new KeyValuePair<string, string>("Connect failed: ", "Falha na conexão: "),
            new KeyValuePair<string, string>("LAN search failed: ", "Falha ao procurar na rede local: "),
            new KeyValuePair<string, string>("Join failed: ", "Falha ao entrar: "),
            new KeyValuePair<string, string>("Respawn requested from host.", "Respawn solicitado ao host."),
            new KeyValuePair<string, string>("ELIMINATED  /  spectator starts after the death sequence", "ELIMINADO  /  espectador após a sequência de morte"),
            new KeyValuePair<string, string>("WAITING  /  no fresh living teammate snapshot", "AGUARDANDO  /  sem sinal recente de um aliado vivo"),
            new KeyValuePair<string, string>("SPECTATING  /  ", "ESPECTANDO  /  "),
            new KeyValuePair<string, string>("  /  [ and ] switch  /  R respawn  /  ", "  /  [ e ] alternar  /  R renascer  /  "),
            new KeyValuePair<string, string>("Spectator", "Espectador"),
            new KeyValuePair<string, string>("The host did not confirm this exit. Leave the trigger and try again.", "O host não confirmou a saída. Saia do gatilho e tente novamente."),
            new KeyValuePair<string, string>("Another level transition is still in progress.", "Outra troca de fase está em andamento."),
            new KeyValuePair<string, string>("Host cancelled the level change; restored the previous level.", "O host cancelou a troca; a fase anterior foi restaurada."),
            new KeyValuePair<string, string>("Returned to the previous level.", "Retornou à fase anterior."),
            new KeyValuePair<string, string>("Join synchronization cancelled.", "Sincronização de entrada cancelada."),
            new KeyValuePair<string, string>("Host cancelled the level change; returning to the previous level.", "O host cancelou a troca; retornando à fase anterior."),
            new KeyValuePair<string, string>("All players are ready in ", "Todos estão prontos em "),
            new KeyValuePair<string, string>("Connected to ", "Conectado a "),
            new KeyValuePair<string, string>("Returning to the previous level: ", "Retornando à fase anterior: "),
            new KeyValuePair<string, string>("RECOVERING AFTER A LEVEL LOAD FAILURE", "RECUPERANDO APÓS FALHA NO CARREGAMENTO"),
            new KeyValuePair<string, string>("Previous level", "Fase anterior"),
            new KeyValuePair<string, string>("RETURNING TO THE LAST WORKING LEVEL", "RETORNANDO À ÚLTIMA FASE FUNCIONAL"),
            new KeyValuePair<string, string>("Unknown level", "Fase desconhecida"),
            new KeyValuePair<string, string>("SYNCHRONIZING JOINER", "SINCRONIZANDO NOVO JOGADOR"),
            new KeyValuePair<string, string>("HOST STARTED - FINISHING LEVEL LOAD", "HOST INICIOU - CONCLUINDO CARREGAMENTO"),
            new KeyValuePair<string, string>("SCENE LOAD: ", "CARREGAMENTO: "),
            new KeyValuePair<string, string>("SCENE STATE: game=", "ESTADO DA CENA: jogo="),
            new KeyValuePair<string, string>(" / active=", " / ativa="),
            new KeyValuePair<string, string>("POSITION SYNC: ", "SINCRONIZAÇÃO DE POSIÇÃO: "),
            new KeyValuePair<string, string>("ACTIVE", "ATIVA"),
            new KeyValuePair<string, string>("PAUSED DURING LOAD", "PAUSADA DURANTE O CARREGAMENTO"),
            new KeyValuePair<string, string>("WAITING FOR SCENE LOAD: ", "ESPERANDO CARREGAMENTO: "),
            new KeyValuePair<string, string>("HOST: WHITE / GUEST: BLACK", "HOST: BRANCAS / CONVIDADO: PRETAS"),
            new KeyValuePair<string, string>("PROMOTION: ", "PROMOÇÃO: "),
            new KeyValuePair<string, string>("VS PLAYER", "VS JOGADOR"),
            new KeyValuePair<string, string>("VS BOT", "VS BOT"),
            new KeyValuePair<string, string>("O P T I O N S", "O P Ç Õ E S"),
            new KeyValuePair<string, string>("P L A Y E R S", "J O G A D O R E S"),
            new KeyValuePair<string, string>("2 PLAYERS", "2 JOGADORES"),
            new KeyValuePair<string, string>("3 PLAYERS", "3 JOGADORES"),
            new KeyValuePair<string, string>("4 PLAYERS", "4 JOGADORES"),
            new KeyValuePair<string, string>("V 1   /   P R E V I E W", "V 1   /   V I S U A L"),
            new KeyValuePair<string, string>("MUSEUM / CHESS", "MUSEU / XADREZ"),
            new KeyValuePair<string, string>("MUSEUM", "MUSEU"),
            new KeyValuePair<string, string>("HARMLESS", "INOFENSIVO"),
            new KeyValuePair<string, string>("LENIENT", "TOLERANTE"),
            new KeyValuePair<string, string>("STANDARD", "PADRÃO"),
            new KeyValuePair<string, string>("VIOLENT", "VIOLENTO"),
            new KeyValuePair<string, string>("BRUTAL", "BRUTAL"),
            new KeyValuePair<string, string>("ULTRAKILL MUST DIE", "ULTRAKILL DEVE MORRER")
        };
        /// <summary>
        /// Reverse map from Portuguese text to English. Grouping by the Portuguese value first
        /// means a Portuguese text shared by several pairs does not throw. GroupBy keeps groups and
        /// their elements in source order, so First() is the earliest English string in Entries.
        /// The comparison is ordinal, so case and accents must match exactly: "Desconectado" and
        /// "DESCONECTADO" are separate keys that reverse to "Offline" and "OFFLINE".
        /// </summary>
        private static readonly Dictionary<string, string> English = Entries
            .GroupBy(e => e.Value)
            .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);
        /// <summary>
        /// Forward map from English to Portuguese, with ordinal, culture-independent lookups, so
        /// "Offline" and "OFFLINE" are distinct keys with distinct translations. A repeated English
        /// key in Entries throws ArgumentException here, which shows up as a type initialisation
        /// failure the first time the class is touched.
        /// </summary>
        private static readonly Dictionary<string, string> Brazilian = Entries
            .ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);

        /// <summary>
        /// Builds one alternation that can find any key of the given dictionary inside a longer
        /// string. It reads the keys at once, so the dictionary must already be filled when this is
        /// called.
        /// </summary>
        private static Regex Pattern(Dictionary<string, string> dictionary)
        {
            // Keys of one or two characters are left out, so they are translated only when they
            // make up the whole string, through the exact lookup in Text. Longest-first order
            // matters because .NET tries alternatives from left to right and takes the first that
            // fits. Inside a longer string, "OPEN MICROPHONE" tried first would give "MICROFONE
            // ABERTO" and leave " ACTIVE" to become "ATIVA", instead of "MICROFONE ABERTO ATIVO".
            // Escaping makes characters such as "+", "[", "." and "#" in keys match literally.
            var tokens = dictionary.Keys
                .Where(key => key.Length > 2)
                .OrderByDescending(key => key.Length)
                .Select(Regex.Escape);
            // The lookbehind and lookahead reject a match when the character just before or after
            // it is a letter or digit in any script, accented letters included. Keys are therefore
            // only replaced as whole words: "CHESS" inside "CHESSBOARD" stays as it is. The check
            // applies to the characters outside the key, even when the key starts with a space. In
            // "12 PLAYERS" the key " PLAYERS" fails because the character before it is the digit
            // 2, so "PLAYERS" matches by itself and yields "12 JOGADORES". The pattern is
            // case-sensitive, so the text of any match is one of the dictionary's keys.
            return new Regex(@"(?<![\p{L}\p{N}])(?:" + string.Join("|", tokens) + @")(?![\p{L}\p{N}])",
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Named for the language they produce, not the one they match: EnglishTokens finds
        /// Portuguese text (the keys of the reverse map), and PortugueseTokens finds English text.
        /// C# runs static field initialisers in textual order, so both lines must stay below
        /// English and Brazilian. If they were moved above them, Pattern would receive a null
        /// dictionary and the class would fail to initialise.
        /// </summary>
        private static readonly Regex EnglishTokens = Pattern(English);
        private static readonly Regex PortugueseTokens = Pattern(Brazilian);
        /// <summary>
        /// Returns value translated into the language the Portuguese flag selects. Text with no
        /// known phrase comes back unchanged. Example with the flag set: "VOICE CHAT ON" is not a
        /// key, so the pattern scans it. At the start, "VOICE CHAT" is tried before "VOICE" and
        /// matches. "ON" is too short to be a token, so the result is "CHAT DE VOZ ON".
        /// </summary>
        internal static string Text(string value)
        {
            // Regex.Replace throws on null, so null is returned before reaching it. An empty
            // string is also returned as is, because it cannot hold any key.
            if (string.IsNullOrEmpty(value)) return value;
            // The same call undoes its own output when the flag is flipped. With the flag off,
            // "CHAT DE VOZ" maps back to "VOICE CHAT" through the reverse dictionary.
            var dictionary = Portuguese ? Brazilian : English;
            // Whole-string hits come first. This is the only way keys of one or two characters are
            // translated, and it skips the regex scan for the many labels that are exact keys. For
            // example, "READY:" returns "PRONTOS:" directly and "MENU" returns "MENU".
            if (dictionary.TryGetValue(value, out var exact)) return exact;
            // Replaces non-overlapping matches from left to right. The earliest position wins over
            // length, and the longest key is used only among keys starting at that position. In "3
            // / 4 PLAYERS READY", "4 PLAYERS" matches at its digit before "PLAYERS READY" is
            // considered, so the result is "3 / 4 JOGADORES PRONTO". The evaluator's lookup always
            // finds its key, because the pattern is case-sensitive and built only from this
            // dictionary's keys. Replacement text is not scanned again, so a result that looks
            // like another key is left alone within the same call.
            return (Portuguese ? PortugueseTokens : EnglishTokens)
                .Replace(value, match => dictionary[match.Value]);
        }
    }
}
