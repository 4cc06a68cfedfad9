// JellySpeed: a fetch cache and hover prefetch for the Jellyfin web client.
(function(){
    if(window.JellySpeed)return;
    window.JellySpeed=true;
    var CACHE_MS=30000,cache=new Map(),send=window.fetch.bind(window);
    // Reads an ok JSON response into a body that every caller can read again; any other
    // response is handed on as it is and not kept.
    function load(input,init){
        return send(input,init).then(function(r){
            if(!r.ok||(r.headers.get('content-type')||'').indexOf('json')<0)return {response:r};
            return r.text().then(function(body){
                return {body:body,status:r.status,statusText:r.statusText,headers:Array.from(r.headers)};
            });
        });
    }
    window.fetch=function(input,init){
        var method=((init&&init.method)||(input&&input.method)||'GET').toUpperCase();
        if(method!=='GET'){cache.clear();return send(input,init);}
        var url=(input&&input.url)||String(input),entry=cache.get(url),first=false;
        if(!entry||(entry.time&&Date.now()-entry.time>CACHE_MS)){
            first=true;
            entry={time:0,data:load(input,init)};
            cache.set(url,entry);
            var drop=function(){if(cache.get(url)===entry)cache.delete(url);};
            entry.data.then(function(d){if(d.response)drop();else entry.time=Date.now();},drop);
        }
        return entry.data.then(function(d){
            if(!d.response)return new Response(d.body||null,d);
            return first?d.response:send(input,init);
        });
    };
    // Item cards and list rows carry their item's id in data-id: asking for the item on hover
    // fills the cache before its page opens.
    document.addEventListener('pointerover',function(e){
        var el=e.target&&e.target.closest&&e.target.closest('[data-id]'),api=window.ApiClient;
        var user=el&&api&&api.getCurrentUserId&&api.getCurrentUserId();
        if(!user)return;
        Promise.resolve().then(function(){return api.getItem(user,el.getAttribute('data-id'));}).catch(function(){});
    });
})();
