// The estimate rule: quantities are the texts of the works' quantity fields, in the same order.
// A decimal comma is taken, as Czech users write it.
function estimate(works, quantities) {
  var total = 0, filled = 0;
  for (var i = 0; i < works.length; i++) {
    var text = (quantities[i] || "").trim();
    if (text === "") continue;
    var quantity = Number(text.replace(",", "."));
    if (isNaN(quantity) || quantity < 0)
      return { error: "Množství u práce „" + works[i].name + "“ musí být číslo 0 nebo větší." };
    total += quantity * works[i].price;
    filled++;
  }
  return filled ? { total: total } : { error: "Zadejte množství alespoň u jedné práce." };
}

function worksOf(tradeId) {
  return PRICES.filter(function (work) { return work.trade === tradeId; });
}

// The page's wiring; without a page (in tests) only the rule above is defined.
if (typeof document !== "undefined") {
  var trade = document.getElementById("trade"), list = document.getElementById("works");
  var result = document.getElementById("result");
  TRADES.forEach(function (t) { trade.add(new Option(t.name, t.id)); });
  var showWorks = function () {
    list.innerHTML = result.textContent = "";
    worksOf(trade.value).forEach(function (work) {
      var row = list.insertRow();
      row.insertCell().textContent = work.name + " (" + work.price + " Kč/" + work.unit + ")";
      row.insertCell().appendChild(document.createElement("input"));
    });
  };
  trade.onchange = showWorks;
  showWorks();
  document.getElementById("calculate").onclick = function () {
    var quantities = [].map.call(list.querySelectorAll("input"), function (input) { return input.value; });
    var answer = estimate(worksOf(trade.value), quantities);
    result.textContent = answer.error || "Celkem: " + answer.total.toLocaleString("cs-CZ") + " Kč";
  };
}
